using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;

namespace Replay.Core.Implementation.Agents.Groups
{
    /// <summary>
    /// A group of machines as stored. A custom group holds the machines added to it by id; a
    /// repository, cloud or backup group takes the id of its repository (or archive) and also holds
    /// every machine the Core knows whose recovery points are kept there.
    /// </summary>
    public class AgentsGroup : IAgentsGroup
    {
        private readonly AgentsGroupConfiguration _configuration;
        private readonly IAgentsProvider _agentsProvider;

        public AgentsGroup(AgentsGroupConfiguration configuration, IAgentsProvider agentsProvider)
        {
            _configuration = configuration;
            _agentsProvider = agentsProvider;
        }

        public Guid Id
        {
            get { return _configuration.Id; }
        }

        public string Name
        {
            get { return _configuration.Name; }
        }

        public AgentsGroupType Type
        {
            get { return _configuration.Type; }
        }

        public IEnumerable<Guid> AgentIds
        {
            get
            {
                IEnumerable<Guid> agentIds = _configuration.AgentIds ?? Enumerable.Empty<Guid>();
                if (Type == AgentsGroupType.Custom)
                {
                    return agentIds.ToList();
                }

                var repositoryAgentIds = _agentsProvider.AllKnownAgents.Values
                    .Where(agent => agent.Repository != null && agent.Repository.Id == Id)
                    .Select(agent => agent.Id);
                return agentIds.Union(repositoryAgentIds).ToList();
            }
        }
    }
}
