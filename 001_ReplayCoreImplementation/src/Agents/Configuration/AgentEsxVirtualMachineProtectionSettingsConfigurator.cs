/*
 * Keeps one agent's ESXi virtual machine protection settings under the key
 * "EsxVirtualMachineProtectionSettings" in the namespace it is given, and names them in log lines.
 * Defaults, writing and the Changed event come unchanged from AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentEsxVirtualMachineProtectionSettingsConfigurator : AgentConfigurator<AgentEsxVirtualMachineProtectionSettings>
    {
        public const string ConfigName = "EsxVirtualMachineProtectionSettings";
        public const string LoggedName = "ESXi virtual machine protection settings";

        public AgentEsxVirtualMachineProtectionSettingsConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
