using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Writes the index of a file version.
    /// </summary>
    public interface IFileVersionIndexWriter : IDisposable
    {
        /// <summary>
        /// Writes the record ids of count consecutive blocks from blockOffset on.
        /// </summary>
        void StartWriteIndexEntries(ulong blockOffset, uint count, IBuffer<ulong> recordIds);

        /// <summary>
        /// Writes recordCount record ids, each at the block offset given beside it.
        /// </summary>
        void WriteIndexBlock(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount);

        /// <summary>
        /// Overwrites count entries from the given one on with zeroes taken from zeroBuffer.
        /// </summary>
        void EraseRecords(ulong firstIndexEntry, ulong count, IBuffer zeroBuffer);

        void Flush();
    }
}
