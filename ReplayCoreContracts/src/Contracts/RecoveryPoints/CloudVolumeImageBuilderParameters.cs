namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// What a builder needs to build a new volume image that is transferred into cloud storage.
    /// </summary>
    public class CloudVolumeImageBuilderParameters : VolumeImageBuilderParametersDirectToTarget
    {
        /// <summary>
        /// Gets or sets the host of the cloud storage service.
        /// </summary>
        public string Host { get; set; }
    }
}
