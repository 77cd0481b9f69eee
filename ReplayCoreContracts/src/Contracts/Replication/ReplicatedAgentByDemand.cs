using System;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicatedAgentByDemand", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentByDemand
    {
        [DataMember(Name = "agentInfo")]
        public ReplicatedAgentInfo AgentInfo { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }


        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "parentClusterId")]
        public Guid ParentClusterId { get; set; }

        [DataMember(Name = "parentAgentId")]
        public Guid ParentAgentId { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public Guid EncryptionKeyId { get; set; }

        [DataMember(Name = "enableSafeDataStoring")]
        public bool EnableSafeDataStoring { get; set; }

        [DataMember(Name = "machineFlags")]
        public MachineFlags MachineFlags { get; set; }
    }
}
