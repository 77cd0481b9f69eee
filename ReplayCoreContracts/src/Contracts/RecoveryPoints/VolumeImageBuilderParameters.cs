namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// What a volume image builder needs to build a new volume image.
    /// </summary>
    public class VolumeImageBuilderParameters : Replay.Core.Contracts.O3E.Phantom.IVolumeBuilderParameters
    {
        public Guid AgentId { get; set; }

        public string AgentDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the header to write with the new image.
        /// </summary>
        public VolumeImageHeader Header { get; set; }

        /// <summary>
        /// Gets or sets the repository the image is built in.
        /// </summary>
        public IRepository Repository { get; set; }

        /// <summary>
        /// Gets or sets the id of the key to encrypt the image with; null or empty for none.
        /// </summary>
        public string EncryptionKeyId { get; set; }

        public bool EnableCompression { get; set; }

        public bool EnableDedupe { get; set; }

        /// <summary>
        /// Gets or sets the size in bytes of the volume the image is taken of.
        /// </summary>
        public ulong TotalCapacity { get; set; }

        /// <summary>
        /// Gets or sets the size in bytes of the data the image will hold.
        /// </summary>
        public ulong ImageSize { get; set; }

        public ReplicationMode ReplicationMode { get; set; }

        /// <summary>
        /// Gets or sets whether to resume with the builder of an interrupted transfer instead of a new one.
        /// </summary>
        public bool UsePreviousBuilder { get; set; }
    }
}
