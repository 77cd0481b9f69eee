using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "agentRepositoryRelationship", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentRepositoryRelationship
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }

        [DataMember(Name = "agentName")]
        public string AgentName { get; set; }
    }
}
