namespace Replay.Core.Implementation.Agents.Configuration
{
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Configuration;

    /// <summary>
    /// Chooses the configuration controller type for an agent.
    /// </summary>
    public interface IAgentConfigurationControllerFactory
    {
        /// <summary>
        /// Create proper configuration controller for given agent
        /// </summary>
        /// <param name="owner">agent being configured by the controller</param>
        IAgentConfigurationController Create(IAgent owner);
    }
}
