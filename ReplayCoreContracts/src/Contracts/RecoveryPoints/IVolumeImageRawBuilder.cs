/*
 * Adds to the block-based builder ways to place stored records at block offsets: with their data
 * and metadata, by existing record id, or by key.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Builds a new volume image from stored records.
    /// </summary>
    public interface IVolumeImageRawBuilder : IVolumeImageBuilder
    {
        /// <summary>
        /// Size of one key in bytes, the unit in which the recordKeys buffer of StartWriteKeys is
        /// laid out.
        /// </summary>
        uint KeySize { get; }

        Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount);

        Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount);

        Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount)
            where T : struct;
    }
}
