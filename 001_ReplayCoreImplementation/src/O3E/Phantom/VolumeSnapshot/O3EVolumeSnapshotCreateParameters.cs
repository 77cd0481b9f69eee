namespace Replay.Core.Implementation.O3E.Phantom.VolumeSnapshot
{
    using Replay.Core.Contracts.O3E.Phantom;

    /// <summary>
    /// Contains parameters to create new O3E volume snapshot.
    /// </summary>
    public class O3EVolumeSnapshotCreateParameters
    {
        /// <summary>
        /// Gets or sets a value indicating size in bytes.
        /// </summary>
        public ulong TotalCapacityInBytes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating raw mode
        /// </summary>
        /// <value>
        ///   <c>true</c> if raw mode is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool Raw { get; set; }

        /// <summary>
        /// Gets or sets a value indicating replica .
        /// </summary>
        public bool Replication { get; set; }

        /// <summary>
        /// Gets or sets a value indicating direct to target.
        /// </summary>
        public bool DirectToTarget { get; set; }

        /// <summary>
        /// Gets or sets a value indicating migration mode.
        /// </summary>
        public bool Migration { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the direct replication mode is enabled.
        /// </summary>
        public bool DirectReplication { get; set; }

        /// <summary>
        /// Gets or sets encryption key id.
        /// </summary>
        public string EncryptionKeyId { get; set; }

        /// <summary>
        /// Gets or sets information about relations.
        /// </summary>
        public O3EVolumeSnapshotRelationsInfo RelationsInfo { get; set; }
    }
}
