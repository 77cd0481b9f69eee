/*
 * A list of machine-to-repository pairs that DataContractSerializer writes under a fixed
 * collection name and namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "agentRepositoryRelationshipCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentRepositoryRelationshipCollection : List<AgentRepositoryRelationship>
    {
        public AgentRepositoryRelationshipCollection()
        {
        }

        /// <summary>
        /// Throws ArgumentNullException when items is null.
        /// </summary>
        public AgentRepositoryRelationshipCollection(IEnumerable<AgentRepositoryRelationship> items)
            : base(items)
        {
        }

    }
}
