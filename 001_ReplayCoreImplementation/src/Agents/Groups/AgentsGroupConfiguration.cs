using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Core.Contracts.Agents.Groups;

namespace Replay.Core.Implementation.Agents.Groups
{
    /// <summary>
    /// One stored group of machines: its id, name, kind and the machines added to it by id.
    /// </summary>
    [DataContract(Name = "agentsGroupConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentsGroupConfiguration
    {
        public AgentsGroupConfiguration()
        {
            AgentIds = new GuidCollection();
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public AgentsGroupType Type { get; set; }

        [DataMember(Name = "agentIds")]
        public GuidCollection AgentIds { get; set; }
    }
}
