namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Reads the stored records of a volume snapshot (as kept in the repository, possibly compressed and encrypted).
    /// </summary>
    public interface IImplementationDependentReadOnlyRawMount : IDisposable
    {
        ulong MaxBlockOffset { get; }

        /// <summary>
        /// Gets the size of a deduplication key in bytes.
        /// </summary>
        uint KeySize { get; }

        /// <summary>
        /// Reads the records of these ids; the task gives the number of bytes read into the data buffer.
        /// </summary>
        Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount);

        Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount);

        IBitmap GetAllocatedBlocks();

        /// <summary>
        /// Gets the index of the snapshot as (block offset, record id) pairs.
        /// </summary>
        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        /// <summary>
        /// Gets the record ids of <paramref name="count"/> blocks from <paramref name="offset"/>.
        /// </summary>
        IList<ulong> GetIndexEntries(ulong offset, uint count);
    }
}
