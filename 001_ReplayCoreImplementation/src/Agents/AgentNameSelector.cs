/*
 * Maps an agent id to the agent's display name, falling back to the localized unknown-agent name
 * when no known agent has that id.
 */
using System;

using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    public class AgentNameSelector : IAgentNameSelector
    {
        private readonly IAgentsProvider _agentsProvider;

        public AgentNameSelector(IAgentsProvider agentsProvider)
        {
            _agentsProvider = agentsProvider;
        }

        public String SelectAgentDisplayName(Guid agentId)
        {
            IAgent agent;
            return _agentsProvider.AllAgents.TryGetValue(agentId, out agent) ? agent.DisplayName : AgentsLocalization.UnknownAgentName;
        }
    }
}
