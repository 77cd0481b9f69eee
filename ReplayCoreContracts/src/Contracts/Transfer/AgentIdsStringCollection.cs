using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [CollectionDataContract]
    public class AgentIdsStringCollection : List<string>
    {
        public AgentIdsStringCollection() { }

        public AgentIdsStringCollection(IEnumerable<string> collection) : base(collection) { }
    }
}
