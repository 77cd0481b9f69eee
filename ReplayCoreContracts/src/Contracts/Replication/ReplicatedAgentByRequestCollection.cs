using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// Gives a list of by-request machine requests its own collection contract name, so it
    /// serializes as a named collection rather than a bare generic list.
    /// </summary>
    [Serializable]
    [CollectionDataContract(Name = "replicatedAgentByRequestCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicatedAgentByRequestCollection : List<ReplicatedAgentByRequest>
    {
        public ReplicatedAgentByRequestCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; a null sequence throws.
        /// </summary>
        public ReplicatedAgentByRequestCollection(IEnumerable<ReplicatedAgentByRequest> items)
            : base(items)
        {
        }

    }
}
