using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Agents
{
    [CollectionDataContract(Namespace = "http://replay.com/agents", ItemName = "AgentId")]
    public class AgentIdsCollection : List<Guid>
    {
        public AgentIdsCollection()
        {
        }

        public AgentIdsCollection(IEnumerable<Guid> collection)
            : base(collection)
        {
        }
    }
}
