namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Builds a new volume image from stored records (of another repository, or of another Core).
    /// </summary>
    public class VolumeImageRawBuilder : VolumeImageBuilderBase, IVolumeImageRawBuilder
    {
        public VolumeImageRawBuilder(IRecoveryPointsStorage recoveryPointsStorage, VolumeImageBuilderParameters parameters, AgentAssociation agentAssociation, IImplementationDependentVolumeSnapshotBuilder snapshotBuilder, IVolumeImageFactory volumeImageFactory)
            : base(recoveryPointsStorage, parameters, agentAssociation, snapshotBuilder, volumeImageFactory)
        {
        }

        public uint KeySize
        {
            // Reads the raw snapshot builder, so it throws like RawSnapshotBuilder does.
            get { return RawSnapshotBuilder.KeySize; }
        }

        /// <summary>
        /// Gets the snapshot builder as the builder of stored records it is.
        /// </summary>
        protected IImplementationDependentVolumeSnapshotRawBuilder RawSnapshotBuilder
        {
            // Throws InvalidCastException when the snapshot builder given to the constructor is
            // not a raw builder; every write below goes through this.
            get { return (IImplementationDependentVolumeSnapshotRawBuilder)SnapshotBuilder; }
        }

        /// <summary>
        /// Nothing is awaited here: the builder's task is returned, so completion and errors reach
        /// the caller only through it.
        /// </summary>
        public Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength)
        {
            return RawSnapshotBuilder.StartWrite(data, blockOffset, blockLength);
        }

        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            return RawSnapshotBuilder.StartWrite(data, blockOffsets, meta, recordCount);
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            return RawSnapshotBuilder.StartWriteRecordIds(recordIds, blockOffsets, recordCount);
        }

        /// <summary>
        /// The cache miss callback and record state are passed to the raw builder unchanged.
        /// </summary>
        public Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount)
            where T : struct
        {
            return RawSnapshotBuilder.StartWriteKeys(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }
    }
}
