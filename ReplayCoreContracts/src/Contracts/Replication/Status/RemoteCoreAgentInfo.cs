using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication.Status
{
    [Serializable]
    [DataContract(Name = "remoteCoreAgentInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreAgentInfo
    {
        [DataMember(Name = "agentInfo")]
        public ReplicatedAgentInfo AgentInfo { get; set; }

        [DataMember(Name = "pairingState")]
        public ReplicationPairingState PairingState { get; set; }

        [DataMember(Name = "lastReplicatedRecoveryPointTimestamp")]
        public DateTime? LastReplicatedRecoveryPointTimestamp { get; set; }

        [DataMember(Name = "remoteCoreId")]
        public Guid RemoteCoreId { get; set; }

        [DataMember(Name = "pauseReplication")]
        public bool PauseReplication { get; set; }

        [DataMember(Name = "remotePauseReplication")]
        public bool RemotePauseReplication { get; set; }

        [DataMember(Name = "isReplicationAvailable")]
        public bool IsReplicationAvailable { get; set; }

        [DataMember(Name = "requestForceReplication")]
        public bool RequestForceReplication { get; set; }

        [DataMember(Name = "requestForceFixOrphansReplication")]
        public bool RequestForceFixOrphansReplication { get; set; }

        [DataMember(Name = "replicationMode")]
        public ReplicationMode ReplicationMode { get; set; }

        [DataMember(Name = "supportRollup")]
        public bool SupportRollup { get; set; }


        [DataMember(Name = "agentType")]
        public AgentType AgentType { get; set; }

        [DataMember(Name = "canBeFailover")]
        public bool CanBeFailover { get; set; }

        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isOutgoingReplicationAvailable")]
        public bool IsOutgoingReplicationAvailable { get; set; }

        [DataMember(Name = "lastSeededRecoveryPointTimestamp")]
        public DateTime? LastSeededRecoveryPointTimestamp { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "parentClusterAgentId")]
        public Guid ParentClusterAgentId { get; set; }

        [DataMember(Name = "jobInfo")]
        public BackgroundJobInfo JobInfo { get; set; }
    }
}
