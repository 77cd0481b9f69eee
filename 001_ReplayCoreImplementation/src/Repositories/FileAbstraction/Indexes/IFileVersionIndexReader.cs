using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Reads the index of a file version: for each block offset of the volume, the id of the
    /// record that holds the block's data (0 for a block never written).
    /// </summary>
    public interface IFileVersionIndexReader : IDisposable
    {
        /// <summary>
        /// The highest block offset the index can hold.
        /// </summary>
        ulong MaxBlockOffset { get; }

        /// <summary>
        /// The number of entries (block slots) of the index.
        /// </summary>
        ulong CountEntries();

        /// <summary>
        /// Calls the action with the block offset and record id of each written block.
        /// </summary>
        void ForEachIndexEntry(Action<ulong, ulong> action);

        /// <summary>
        /// Calls the action with buffers of record ids and of their block offsets and the number
        /// of entries in them, taking the buffers from the buffer service.
        /// </summary>
        void ForGroupedIndexEntries(IBufferService bufferService, Action<IBuffer<ulong>, IBuffer<ulong>, uint> action);

        /// <summary>
        /// As above, for a read check: entries whose record <paramref name="referenceCounter"/> already holds as
        /// invalid are not passed to the action but added to <paramref name="checkReport"/>'s failed records.
        /// Both may be null; then this is the overload above.
        /// </summary>
        void ForGroupedIndexEntries(IBufferService bufferService, Action<IBuffer<ulong>, IBuffer<ulong>, uint> action,
            RecoveryPoints.Checks.ReferenceCounting.ReferenceCounter referenceCounter, RecoveryPoints.Checks.VolumeImageCheckReport checkReport);

        /// <summary>
        /// The block offset and record id of each written block.
        /// </summary>
        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        /// <summary>
        /// Every entry from the given position on, including the zero ones.
        /// </summary>
        IEnumerable<ulong> GetIndexRecordsWithZeroes(ulong startPosition);

        /// <summary>
        /// Reads count entries from the given block offset into the buffer.
        /// </summary>
        void ReadIndexEntries(ulong offset, uint count, IBuffer<ulong> buffer);

        ulong ReadIndexEntry(ulong blockOffset);
    }
}
