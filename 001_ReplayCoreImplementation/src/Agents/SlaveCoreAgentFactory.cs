using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// Wraps a replicated or failover agent in what the slave Core keeps of it; the replicated data goes
    /// to the agent's own configuration namespace ("Agents", then its id).
    /// </summary>
    public class SlaveCoreAgentFactory : ISlaveCoreAgentFactory
    {
        private readonly IConfigurationService _agentsConfigurationService;
        private readonly Lazy<IEncryptionKeyService> _encryptionKeyService;

        public SlaveCoreAgentFactory(IConfigurationService configurationService, IContainer container)
        {
            _agentsConfigurationService = configurationService.OpenChildNamespace(AgentConfigurationControllerFactory.AgentsConfigurationNamespaceName);
            // Resolved on the first key import: the key service is started after the agents are loaded.
            _encryptionKeyService = new Lazy<IEncryptionKeyService>(container.Resolve<IEncryptionKeyService>);
        }

        public ISlaveCoreAgentImplementation Create(IAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            return new SlaveCoreAgent(agent, _agentsConfigurationService.OpenChildNamespace(agent.Id.ToString()), _encryptionKeyService);
        }
    }
}
