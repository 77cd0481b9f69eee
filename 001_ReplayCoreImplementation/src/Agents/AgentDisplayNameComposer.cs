/*
 * Composes a display name for an agent replicated from another core out of the agent name and that
 * core's name, using a localized scheme. It then makes the name unique among all known agents by
 * appending a counter.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Agents;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Agents
{
    public class AgentDisplayNameComposer : IAgentDisplayNameComposer
    {
        private readonly IAgentsProvider _agentsProvider;

        public AgentDisplayNameComposer(IAgentsProvider agentsProvider)
        {
            _agentsProvider = agentsProvider;
        }

        public string ComposeReplicatedAgentDisplayName(Guid replicatedAgentId, string replicatedAgentName, string replicatedCoreName)
        {
            if (string.IsNullOrWhiteSpace(replicatedAgentName))
            {
                throw new ArgumentException(AgentsLocalization.ReplicatedAgentNameMustBeNotNull);
            }
            var defaultDisplayName = SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.ReplicatedAgentDisplayNameScheme, replicatedAgentName, replicatedCoreName);
            var agentDisplayName = defaultDisplayName;
            var index = 0;

            // Suffixes are added to the base name, not to the last candidate. If "A" and "A1"
            // belong to other agents, the result is "A2". A match held by the same agent id ends
            // the search, so that agent keeps its name.
            while (true)
            {
                var agent = _agentsProvider.AllKnownAgents.FindByDisplayName(agentDisplayName);
                if (agent != null && agent.Id != replicatedAgentId)
                {
                    agentDisplayName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", defaultDisplayName, ++index);
                }
                else
                {
                    break;
                }
            }

            return agentDisplayName;
        }
    }
}
