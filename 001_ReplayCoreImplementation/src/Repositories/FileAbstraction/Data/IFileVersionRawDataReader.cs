/*
 * Declares reading of a file version's stored records as they are, which OpenForRawRead wraps in
 * the DVM raw reader. Besides the block bitmap, it exposes the index that maps block offsets to
 * record ids. It can read the bytes and metadata of given records, or just their keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionRawDataReader : IDisposable
    {
        ulong MaxBlockOffset { get; }

        IBitmap GetAllocatedBlocks();

        Task<uint> StartReadRawRecords(Common.Containers.Contracts.Buffers.IBuffer<byte> dataBuffer, Common.Containers.Contracts.Buffers.IBuffer<ulong> recordIds, Common.Containers.Contracts.Buffers.IBuffer<RecordMetadata> metadataBuffer, uint recordCount);

        Task StartReadKeys(Common.Containers.Contracts.Buffers.IBuffer<ulong> recordsToRead, Common.Containers.Contracts.Buffers.IBuffer<byte> keys, uint recordCount);

        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        /// <summary>
        /// This overload reads a window of count entries starting at offset, instead of enumerating
        /// every offset and id pair.
        /// </summary>
        IList<ulong> GetIndexEntries(ulong offset, uint count);

        /// <summary>
        /// Looks up the record id for a single block offset and returns it through an out
        /// parameter.
        /// </summary>
        void ReadIndexEntry(ulong blockOffset, out ulong recordId);
    }
}
