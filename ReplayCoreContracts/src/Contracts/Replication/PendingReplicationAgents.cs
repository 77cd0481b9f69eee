/*
 * Wraps a list of machines by request for a pending pairing. No constructor creates the list, so
 * it is null until set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "pendingReplicationAgents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PendingReplicationAgents
    {

        [DataMember(Name = "agents")]
        public List<ReplicatedAgentByRequest> Agents { get; set; }
    }
}
