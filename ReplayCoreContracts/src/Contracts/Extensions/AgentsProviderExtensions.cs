using System;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Extensions
{
    /// <summary>
    /// Changes of the agents that a provider hands out; only the agents storage (the provider that
    /// keeps them) can take them.
    /// </summary>
    public static class AgentsProviderExtensions
    {
        /// <summary>
        /// Removes the agent from every collection of the provider.
        /// </summary>
        public static void Remove(this IAgentsProvider agentsProvider, IAgent agent)
        {
            if (agentsProvider == null)
            {
                throw new ArgumentNullException(nameof(agentsProvider));
            }

            var agentsStorage = agentsProvider as IAgentsStorage;
            if (agentsStorage == null)
            {
                throw new NotSupportedException("The agents provider does not keep its agents; an agent cannot be removed from it.");
            }

            agentsStorage.Remove(agent);
        }
    }
}
