/*
 * Adds a repository identifier to the machine fields inherited from ReplicatedAgentRequestBase;
 * this is all that sets it apart from ReplicatedAgentByRequest, which adds nothing.
 */
using System;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicatedAgentByDemand", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentByDemand  : ReplicatedAgentRequestBase
    {
        [DataMember(Name = "repositoryId")]
        public Guid RepositoryId { get; set; }
    }
}
