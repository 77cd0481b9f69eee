namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using Replay.Common.Contracts;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Builds a volume snapshot that is transferred into cloud storage.
    /// </summary>
    public interface IImplementationDependentCloudVolumeSnapshotBuilder : IImplementationDependentVolumeSnapshotBuilderBase
    {
        void PerformCloudTransfer(CloudVolumeImageTransferInfo transferInfo, ProgressCallback progress);
    }
}
