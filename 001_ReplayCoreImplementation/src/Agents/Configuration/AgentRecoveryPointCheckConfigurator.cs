/*
 * Ties an agent's recovery point check settings to the fixed configuration name
 * "RecoveryPointsService" and a log label. All reading, validation and writing comes from the
 * AgentConfigurator base unchanged.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentRecoveryPointCheckConfigurator : AgentConfigurator<AgentRecoveryPointCheckSettings>
    {
        /// <summary>
        /// The name is fixed, not per agent, which differs from the protection settings
        /// configurator.
        /// </summary>
        private const string ConfigName = "RecoveryPointsService";
        private const string LoggedName = "recovery points check configuration";

        public AgentRecoveryPointCheckConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
            : base(owner, agentConfigurationService) { }

        protected override string ConfigurationName
        {
            get { return ConfigName; }
        }

        protected override string LoggedConfigurationName
        {
            get { return LoggedName; }
        }
    }
}
