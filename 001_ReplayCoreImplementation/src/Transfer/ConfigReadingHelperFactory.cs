/*
 * Creates one ConfigReadingHelper per transfer request, and every helper shares the agents
 * provider given to the factory.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    public class ConfigReadingHelperFactory : IConfigReadingHelperFactory
    {
        private readonly IAgentsProvider _agentsProvider;

        public ConfigReadingHelperFactory(Contracts.Agents.IAgentsProvider agentsProvider)
        {
            _agentsProvider = agentsProvider;
        }

        public IConfigReadingHelper CreateFor(TransferRequest request)
        {
            return new ConfigReadingHelper(request, _agentsProvider);
        }
    }
}
