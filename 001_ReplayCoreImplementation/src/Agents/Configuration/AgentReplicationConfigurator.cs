/*
 * Ties an agent's replication settings to the fixed configuration name "ReplicationService" and
 * the log label "replication configuration". All loading, validation and saving is inherited from
 * AgentConfigurator without overrides.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Replication;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentReplicationConfigurator : AgentConfigurator<AgentReplicationSettings>
    {
        private const string ConfigName = "ReplicationService";
        private const string LoggedName = "replication configuration";

        public AgentReplicationConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
