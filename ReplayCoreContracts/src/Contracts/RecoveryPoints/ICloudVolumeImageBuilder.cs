namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Contracts;

    /// <summary>
    /// Builds a new volume image that is transferred into cloud storage.
    /// </summary>
    public interface ICloudVolumeImageBuilder : IVolumeImageBuilderBase
    {
        void PerformCloudTransfer(CloudVolumeImageTransferInfo transferInfo, ProgressCallback progress);
    }
}
