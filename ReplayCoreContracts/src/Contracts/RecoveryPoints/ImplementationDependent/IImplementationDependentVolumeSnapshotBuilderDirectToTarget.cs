namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using Replay.Common.Contracts;

    /// <summary>
    /// Builds a volume snapshot that the agent writes into the repository directly.
    /// </summary>
    public interface IImplementationDependentVolumeSnapshotBuilderDirectToTarget : IImplementationDependentVolumeSnapshotBuilderBase
    {
        void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress);
    }
}
