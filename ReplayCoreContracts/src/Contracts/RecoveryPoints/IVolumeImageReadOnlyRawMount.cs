/*
 * Reads the raw side of a mounted volume image: stored records by id with their metadata, their
 * keys, and the index that maps block offsets to record ids.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Reads the stored records of a volume image.
    /// </summary>
    public interface IVolumeImageReadOnlyRawMount : IVolumeImageMount
    {
        uint KeySize { get; }

        /// <summary>
        /// The task gives the number of bytes read into the data buffer.
        /// </summary>
        Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount);

        Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount);

        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        IList<ulong> GetIndexEntries(ulong offset, uint count);
    }
}
