using System;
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
    }
}
