using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// A machine that one Core asks another to replicate (by request of the target or by demand of the source):
    /// the machine and what the replica needs to know of it.
    /// </summary>
    [Serializable]
    [DataContract(Name = "replicatedAgentRequestBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(ReplicatedAgentByRequest))]
    [KnownType(typeof(ReplicatedAgentByDemand))]
    public abstract class ReplicatedAgentRequestBase
    {
        [DataMember(Name = "agentInfo")]
        public ReplicatedAgentInfo AgentInfo { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "parentClusterId")]
        public Guid ParentClusterId { get; set; }

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public string EncryptionKeyId { get; set; }

        [DataMember(Name = "enableSafeDataStoring")]
        public bool EnableSafeDataStoring { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }
    }
}
