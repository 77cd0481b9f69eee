using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [CollectionDataContract(Name = "agentDashboardInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentDashboardInfoCollection : List<AgentDashboardInfo>
    {
        public AgentDashboardInfoCollection() { }

        public AgentDashboardInfoCollection(IEnumerable<AgentDashboardInfo> items) : base(items) { }
    }
}
