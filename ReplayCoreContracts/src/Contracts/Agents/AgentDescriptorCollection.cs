using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents.Configuration;

namespace Replay.Core.Contracts.Agents
{
    [CollectionDataContract(Name = "agentDescriptorCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentDescriptorCollection : List<AgentDescriptor>
    {
        public AgentDescriptorCollection() { }

        public AgentDescriptorCollection(IEnumerable<AgentDescriptor> items) : base(items) { }
    }
}
