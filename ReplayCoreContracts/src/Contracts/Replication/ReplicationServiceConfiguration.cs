/*
 * Holds tuning values for the replication service: a parallel stream count, a transfer speed
 * limit, three timeouts, a cache lifetime and the recovery point check targets used after
 * replication.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationServiceConfiguration
    {
        [DataMember(Name = "maxParallelStreams")]
        public int MaxParallelStreams { get; set; }

        /// <summary>
        /// Unsigned, so it cannot be negative; it stays 0 unless set, since the constructor leaves
        /// it alone.
        /// </summary>
        [DataMember(Name = "maxTransferSpeed")]
        public ulong MaxTransferSpeed { get; set; }

        [DataMember(Name = "streamingTimeout")]
        public TimeSpan StreamingTimeout { get; set; }

        [DataMember(Name = "volumeImageSessionTimeout")]
        public TimeSpan VolumeImageSessionTimeout { get; set; }

        [DataMember(Name = "remoteReplicationSyncJobTimeout")]
        public TimeSpan RemoteReplicationSyncJobTimeout { get; set; }

        [DataMember(Name = "checkTargetsAfterReplication")]
        public RecoveryPointsCheckTargets CheckTargetsAfterReplication { get; set; }
        
        /// <summary>
        /// A new instance starts with 3 parallel streams and 30 minutes for each of the three
        /// timeouts; MaxTransferSpeed, CacheLifetime and the check targets keep their zero
        /// defaults.
        /// </summary>
        public ReplicationServiceConfiguration()
        {
            // DataContractSerializer does not call this constructor, so a received message that
            // omits a member gets zero there, not these defaults.
            MaxParallelStreams = 3;
            StreamingTimeout = TimeSpan.FromMinutes(30);
            VolumeImageSessionTimeout = TimeSpan.FromMinutes(30);
            RemoteReplicationSyncJobTimeout = TimeSpan.FromMinutes(30);
        }

        /// <summary>
        /// Declared after the constructor but serialized like the other members; it is
        /// TimeSpan.Zero unless set.
        /// </summary>
        [DataMember(Name = "cacheLifetime")]
        public TimeSpan CacheLifetime { get; set; }
    }
}
