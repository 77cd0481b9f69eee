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
    [CollectionDataContract(Name = "agentProtectionGroupConfigurationCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentProtectionGroupConfigurationCollection : List<AgentProtectionGroupConfiguration>
    {
        public AgentProtectionGroupConfigurationCollection() { }

        public AgentProtectionGroupConfigurationCollection(IEnumerable<AgentProtectionGroupConfiguration> items) : base(items) { }
    }
}
