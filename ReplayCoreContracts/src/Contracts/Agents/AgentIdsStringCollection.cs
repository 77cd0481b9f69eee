using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [CollectionDataContract(Name = "agentIdsStringCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentIdsStringCollection : List<string>
    {
        public AgentIdsStringCollection() { }

        public AgentIdsStringCollection(IEnumerable<string> items) : base(items) { }
    }
}
