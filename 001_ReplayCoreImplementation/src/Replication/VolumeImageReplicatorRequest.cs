using System;
using System.Collections.Generic;

using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// What the transfer child of a replication job hands to the volume images replicator.
    /// </summary>
    public class VolumeImageReplicatorRequest
    {
        public Guid JobId { get; set; }

        /// <summary>
        /// Bytes per second; 0 leaves the transfer unlimited.
        /// </summary>
        public ulong MaxTransferSpeed { get; set; }

        public int NumberParallelPipelines { get; set; }

        public IRemoteReplicatedSlaveAgent RemoteReplicatedSlaveAgent { get; set; }

        public TimeSpan SessionTimeout { get; set; }

        public IEnumerable<IVolumeImage> VolumeImages { get; set; }

        public ReplicationMode ReplicationMode { get; set; }
    }
}
