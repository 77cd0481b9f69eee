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
        public new Replay.Core.Contracts.Agents.ICloudTransferAgentClient TransferAgentClient { get; set; }

        /// <summary>
        /// Gets or sets the storage target in the cloud that takes the volume image.
        /// </summary>
        public string O3ETarget { get; set; }

        /// <summary>
        /// Gets or sets where the agent connects to the cloud storage service.
        /// </summary>
        public new Replay.Agent.Contracts.Transfer.CloudConnectionParameters ConnectionParameters { get; set; }

        /// <summary>
        /// Gets or sets the display name of the volume to transfer.
        /// </summary>
        public string DisplayName { get; set; }
    }
}
