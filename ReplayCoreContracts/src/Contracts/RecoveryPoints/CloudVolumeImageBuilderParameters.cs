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

        /// <summary>
        /// Gets or sets the agent's cloud transfer client, which sends the volume's blocks to cloud storage and reports its progress.
        /// </summary>
        public Replay.Core.Contracts.Agents.ICloudTransferAgentClient TransferAgentClient { get; set; }
    }
}
