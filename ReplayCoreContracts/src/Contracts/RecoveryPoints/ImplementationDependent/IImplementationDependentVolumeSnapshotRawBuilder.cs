namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;

    /// <summary>
    /// Builds a volume snapshot from stored records (as read from another repository).
    /// </summary>
    public interface IImplementationDependentVolumeSnapshotRawBuilder : IImplementationDependentVolumeSnapshotBuilder
    {
        uint KeySize { get; }

        Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount);

        Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount);

        /// <summary>
        /// Writes the blocks whose records the repository has already by their keys; <paramref name="cacheMissCallback"/>
        /// is called for each key it does not have.
        /// </summary>
        Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount)
            where T : struct;
    }
}
