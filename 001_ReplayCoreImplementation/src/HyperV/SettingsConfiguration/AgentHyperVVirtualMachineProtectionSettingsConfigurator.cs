/*
 * Binds the AgentHyperVVirtualMachineProtectionSettings type to the configuration name
 * "AgentHyperVVirtualMachineProtectionSettings" and to a readable name returned as
 * LoggedConfigurationName. All load and save work is left to the base AgentConfigurator, which is
 * built from the owning agent and the agent configuration service.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.ServiceHost.Contracts.Configuration;


namespace Replay.Core.Implementation.HyperV.SettingsConfiguration
{
    public class AgentHyperVVirtualMachineProtectionSettingsConfigurator : AgentConfigurator<AgentHyperVVirtualMachineProtectionSettings>
    {
        /// <summary>
        /// This key differs in form from the server settings key, which has no "Agent" prefix; the
        /// two stored entries stay separate.
        /// </summary>
        private const string ConfigName = "AgentHyperVVirtualMachineProtectionSettings";
        private const string LoggedName = "HyperV virtual machine protection settings";

        public AgentHyperVVirtualMachineProtectionSettingsConfigurator(IAgent owner, 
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
