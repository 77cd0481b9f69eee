/*
 * Keeps one agent's migration progress under the key "AgentMigrationProgress" in the namespace it
 * is given, and names it in log lines. Defaults, writing and the Changed event come unchanged from
 * AgentConfigurator.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentMigrationConfigurator : AgentConfigurator<AgentMigrationProgressInfo>
    {
        public const string ConfigName = "AgentMigrationProgress";
        public const string LoggedName = "migration progress";

        public AgentMigrationConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
