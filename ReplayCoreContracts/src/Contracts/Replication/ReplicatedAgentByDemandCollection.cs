/*
 * Gives a list of by-demand machine requests its own collection contract name, so it serializes as
 * a named collection rather than a bare generic list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "replicatedAgentByDemandCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentByDemandCollection : List<ReplicatedAgentByDemand>
    {
        public ReplicatedAgentByDemandCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; a null sequence throws.
        /// </summary>
        public ReplicatedAgentByDemandCollection(IEnumerable<ReplicatedAgentByDemand> items)
            : base(items)
        {
        }

    }
}
