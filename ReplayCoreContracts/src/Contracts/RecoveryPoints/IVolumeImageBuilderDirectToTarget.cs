namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Contracts;

    /// <summary>
    /// Builds a new volume image that the agent writes into the repository directly.
    /// </summary>
    public interface IVolumeImageBuilderDirectToTarget : IVolumeImageBuilderBase
    {
        void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress);
    }
}
