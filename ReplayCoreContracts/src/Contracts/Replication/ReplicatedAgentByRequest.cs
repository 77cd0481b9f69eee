/*
 * Marks a machine request as the by-request kind; it adds no members, so its wire form holds only
 * the fields inherited from the base class.
 */
using System;
using Replay.Core.Contracts.Agents;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicatedAgentByRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentByRequest : ReplicatedAgentRequestBase
    {
    }
}
