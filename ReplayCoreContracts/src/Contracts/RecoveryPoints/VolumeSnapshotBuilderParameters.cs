namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Core.Contracts.Replication;

    /// <summary>
    /// What a repository needs to build a new volume snapshot.
    /// </summary>
    public class VolumeSnapshotBuilderParameters : Replay.Core.Contracts.O3E.Phantom.IVolumeBuilderParameters
    {
        public Guid AgentId { get; set; }

        public string AgentDisplayName { get; set; }

        public VolumeImageHeader Header { get; set; }

        public string EncryptionKeyId { get; set; }

        public bool EnableCompression { get; set; }

        public bool EnableDedupe { get; set; }

        public ulong TotalCapacity { get; set; }

        /// <summary>Whether the builder of an earlier, broken off transfer of the volume is gone on with.</summary>
        public bool UsePreviousBuilder { get; set; }

        public ulong ImageSize { get; set; }

        public ReplicationMode ReplicationMode { get; set; }
    }
}
