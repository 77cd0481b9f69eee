namespace Replay.Core.Implementation.Agents.Configuration
{
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Configuration;
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    /// Makes the settings controller of an agent. All agents share the "Agents" namespace of the
    /// Core configuration; each agent gets a child namespace named after its id.
    /// </summary>
    public class AgentConfigurationControllerFactory : IAgentConfigurationControllerFactory
    {
        public const string AgentsConfigurationNamespaceName = "Agents";

        private readonly IAgentConfiguratorsFactory _configuratorsFactory;
        private readonly IConfigurationService _agentsConfigurationService;

        public AgentConfigurationControllerFactory(IAgentConfiguratorsFactory configuratorsFactory, IConfigurationService configurationService)
        {
            _configuratorsFactory = configuratorsFactory;
            _agentsConfigurationService = configurationService.OpenChildNamespace(AgentsConfigurationNamespaceName);
        }

        public IAgentConfigurationController Create(IAgent owner)
        {
            var agentConfigurationService = _agentsConfigurationService.OpenChildNamespace(owner.Id.ToString());
            return new AgentConfigurationController(owner, _configuratorsFactory, _agentsConfigurationService, agentConfigurationService);
        }
    }
}
