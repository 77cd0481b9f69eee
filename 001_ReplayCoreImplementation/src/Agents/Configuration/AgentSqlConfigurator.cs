/*
 * Ties an agent's SQL settings to the configuration name "SqlService" and the log label "SQL
 * server settings". All other behaviour comes from the AgentConfigurator base.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Sql;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentSqlConfigurator : AgentConfigurator<AgentSqlSettings>
    {
        /// <summary>
        /// Public constants let other code refer to the same configuration entry and label.
        /// </summary>
        public const string ConfigName = "SqlService";
        public const string LoggedName = "SQL server settings";

        public AgentSqlConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
