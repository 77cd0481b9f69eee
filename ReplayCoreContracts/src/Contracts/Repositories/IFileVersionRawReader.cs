using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Reads a file version (volume image) as it is stored: its index (block offset to record id) and its raw records.
    /// </summary>
    public interface IFileVersionRawReader : IDisposable
    {
        /// <summary> Gets the offset past the last block of the file version. </summary>
        ulong MaxBlockOffset { get; }

        /// <summary> Gets the size in bytes of a record key. </summary>
        uint KeySize { get; }

        /// <summary> Starts reading the records with the given ids, their data and metadata; the result is the count read. </summary>
        Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount);

        /// <summary> Starts reading the keys of the given records. </summary>
        Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount);

        /// <summary> Gets the bitmap of the blocks that hold data. </summary>
        IBitmap GetAllocatedBlocks();

        /// <summary> Gets every index entry: Item1 the block offset, Item2 the record id. </summary>
        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        /// <summary> Gets the record ids of count index entries from the block offset on. </summary>
        IList<ulong> GetIndexEntries(ulong offset, uint count);

        /// <summary> Reads the record id of the index entry at the block offset. </summary>
        void ReadIndexEntry(ulong blockOffset, out ulong recordId);
    }
}
