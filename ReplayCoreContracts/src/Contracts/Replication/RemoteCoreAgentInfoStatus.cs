/*
 * Describes one machine replicated between Cores: its agent info, its cluster links, pairing
 * state, pause and force flags, mode, encryption key id, upgrade-related flags and the free space
 * of its replica repository. RemoteCoreAgentInfo is declared a known type, so instances of that
 * type can be sent where this one is expected.
 */
using System;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication.Pairing;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteCoreAgentInfoStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(Status.RemoteCoreAgentInfo))]
    public class RemoteCoreAgentInfoStatus
    {
        /// <summary>
        /// Leaves AgentInfo null, every flag false and every Guid empty.
        /// </summary>
        public RemoteCoreAgentInfoStatus()
        {
        }

        public RemoteCoreAgentInfoStatus(ReplicatedAgentInfo agentInfo)
        {
            // Stores the given info as is; a null argument is kept.
            AgentInfo = agentInfo;
        }

        /// <summary>
        /// The cluster the machine is a node of (the same value as <see cref="ParentClusterAgentId"/>).
        /// </summary>
        public Guid ParentClusterId
        {
            // Reads and writes the same value as ParentClusterAgentId. It has no DataMember, so
            // only parentClusterAgentId goes on the wire.
            get { return ParentClusterAgentId; }
            set { ParentClusterAgentId = value; }
        }

        [DataMember(Name = "agentInfo")]
        public ReplicatedAgentInfo AgentInfo { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "parentClusterAgentId")]
        public Guid ParentClusterAgentId { get; set; }

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        /// <summary>
        /// In ReplicationPairingState, Connected equals ReplicationEstablished, so testing either
        /// name gives the same result.
        /// </summary>
        [DataMember(Name = "pairingState")]
        public ReplicationPairingState PairingState { get; set; }

        /// <summary>
        /// PauseReplication and RemotePauseReplication are separate members, and this type does not
        /// link them.
        /// </summary>
        [DataMember(Name = "pauseReplication")]
        public bool PauseReplication { get; set; }

        [DataMember(Name = "remotePauseReplication")]
        public bool RemotePauseReplication { get; set; }

        [DataMember(Name = "requestForceReplication")]
        public bool RequestForceReplication { get; set; }

        [DataMember(Name = "requestForceFixOrphansReplication")]
        public bool RequestForceFixOrphansReplication { get; set; }

        [DataMember(Name = "replicationMode")]
        public ReplicationMode ReplicationMode { get; set; }

        [DataMember(Name = "supportRollup")]
        public bool SupportRollup { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public string EncryptionKeyId { get; set; }

        [DataMember(Name = "enableSafeDataStoring")]
        public bool EnableSafeDataStoring { get; set; }


        [DataMember(Name = "disabledUntilRemoteCoreUpgrade")]
        public bool DisabledUntilRemoteCoreUpgrade { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }

        [DataMember(Name = "resumeReplicationAfterUpgrade")]
        public bool ResumeReplicationAfterUpgrade { get; set; }

        /// <summary>
        /// Free space, in bytes, of the repository that keeps the machine's replica.
        /// </summary>
        [DataMember(Name = "freeSpace")]
        public ulong FreeSpace { get; set; }
    }
}
