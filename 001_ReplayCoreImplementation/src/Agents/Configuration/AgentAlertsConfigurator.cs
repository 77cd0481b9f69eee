/*
 * Binds one agent's alert settings to the key "EventsService" in the configuration namespace it is
 * given. Defaults (new AgentAlertSettings()), writing, debug logging and the Changed event all
 * come unchanged from AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events.Configuration;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentAlertsConfigurator : AgentConfigurator<AgentAlertSettings>
    {
        public const string ConfigName = "EventsService";
        public const string LoggedName = "alert settings";

        public AgentAlertsConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
