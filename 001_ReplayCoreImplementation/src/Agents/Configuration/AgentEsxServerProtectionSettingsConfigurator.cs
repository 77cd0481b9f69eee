/*
 * Keeps one agent's ESXi server protection settings under the key "EsxServerProtectionSettings" in
 * the namespace it is given, and names them in log lines. Defaults, writing and the Changed event
 * come unchanged from AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentEsxServerProtectionSettingsConfigurator : AgentConfigurator<AgentEsxServerProtectionSettings>
    {
        public const string ConfigName = "EsxServerProtectionSettings";
        public const string LoggedName = "ESXi server protection settings";

        public AgentEsxServerProtectionSettingsConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
