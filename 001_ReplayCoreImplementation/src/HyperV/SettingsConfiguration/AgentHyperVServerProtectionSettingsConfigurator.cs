/*
 * Binds the AgentHyperVServerProtectionSettings type to the configuration name
 * "HyperVServerProtectionSettings" and to a readable name returned as LoggedConfigurationName. The
 * base AgentConfigurator does all the work. It is built from the owning agent and the agent
 * configuration service. This class only supplies the two names it asks for.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.HyperV.SettingsConfiguration
{
    public class AgentHyperVServerProtectionSettingsConfigurator : AgentConfigurator<AgentHyperVServerProtectionSettings>
    {
        private const string ConfigName = "HyperVServerProtectionSettings";
        private const string LoggedName = "Hyper-V server protection settings";

        /// <summary>
        /// Both arguments go straight to the base constructor; nothing else is set up here.
        /// </summary>
        public AgentHyperVServerProtectionSettingsConfigurator(IAgent owner, 
            IConfigurationService agentConfigurationService)
            : base(owner, agentConfigurationService)
        {
        }

        protected override string ConfigurationName
        {
            get
            {
                return ConfigName;
            }
        }

        protected override string LoggedConfigurationName
        {
            get
            {
                return LoggedName;
            }
        }
    }
}
