/*
 * Keeps one agent's Exchange server settings under the key "ExchangeServiceConfiguration" in the
 * namespace it is given, and names them in log lines. Defaults, writing and Changed come unchanged
 * from AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Exchange;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentExchangeConfigurator : AgentConfigurator<AgentExchangeServerSettings>
    {
        public const string ConfigName = "ExchangeServiceConfiguration";
        public const string LoggedName = "Exchange server settings";

        public AgentExchangeConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
