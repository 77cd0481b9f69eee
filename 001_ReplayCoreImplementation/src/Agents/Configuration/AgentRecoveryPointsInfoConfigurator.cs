namespace Replay.Core.Implementation.Agents.Configuration
{
    using Replay.Core.Contracts.Agents;
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    ///     Represents configurator for agent settings.
    /// </summary>
    public class AgentRecoveryPointsInfoConfigurator : AgentConfigurator<AgentRecoveryPointsInfoSettings>
    {
        /// <summary>
        /// Both names reach the base configurator through the two overrides below; ConfigName
        /// identifies the stored settings for recovery-points-only agents and LoggedName is the
        /// label used when they are logged.
        /// </summary>
        private const string ConfigName = "RecoveryPointsInfoSettings";
        private const string LoggedName = "Recovery points only agent info settings";

        /// <summary>
        ///     Creates new instance of <see cref="AgentRecoveryPointsInfoConfigurator" /> type.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="agentConfigurationService">The agent configuration service.</param>
        public AgentRecoveryPointsInfoConfigurator(IAgent owner, IConfigurationService agentConfigurationService) : base(owner, agentConfigurationService)
        {
        }

        /// <summary>
        ///     Gets the name of the configuration file.
        /// </summary>
        protected override string ConfigurationName => ConfigName;

        /// <summary>
        ///     Gets the name of the logged configuration.
        /// </summary>
        protected override string LoggedConfigurationName => LoggedName;
    }
}
