namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// What a volume image builder needs to build a new volume image that the agent writes straight into the repository.
    /// </summary>
    public class VolumeImageBuilderParametersDirectToTarget : VolumeImageBuilderParameters
    {
        public CancellationToken CancellationToken { get; set; }

        public Guid TransferSessionId { get; set; }

        /// <summary>
        /// Gets or sets the GUID name of the volume to transfer.
        /// </summary>
        public string VolumeName { get; set; }

        /// <summary>
        /// Gets or sets the blocks to transfer.
        /// </summary>
        public IBitmap Bitmap { get; set; }

        /// <summary>
        /// Gets or sets how many writes may run at once.
        /// </summary>
        public uint ParallelWrites { get; set; }

        /// <summary>
        /// Gets or sets where and how the agent connects to the repository's storage server.
        /// </summary>
        public Replay.Agent.Contracts.Transfer.O3EConnectionParameters ConnectionParameters { get; set; }

        /// <summary>
        /// Gets or sets the agent's client that writes the volume's blocks straight into the repository.
        /// </summary>
        public Replay.Core.Contracts.Agents.IDirectToTargetTransferAgentClient TransferAgentClient { get; set; }
    }
}
