/*
 * Keeps one agent's Oracle settings under the key "OracleService" in the namespace it is given,
 * and names them in log lines. Defaults, writing and Changed come unchanged from
 * AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Oracle;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentOracleConfigurator : AgentConfigurator<AgentOracleSettings>
    {
        public const string ConfigName = "OracleService";
        public const string LoggedName = "Oracle settings";

        public AgentOracleConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
