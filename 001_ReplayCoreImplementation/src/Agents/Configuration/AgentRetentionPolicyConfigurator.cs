/*
 * Ties an agent's retention policy to the configuration name "RollupService" and the log label
 * "retention policy". Storage and validation behaviour come entirely from the AgentConfigurator
 * base.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Rollup;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentRetentionPolicyConfigurator : AgentConfigurator<AgentRetentionPolicy>
    {
        /// <summary>
        /// Public, so other code can address the same configuration entry by name.
        /// </summary>
        public const string ConfigName = "RollupService";
        public const string LoggedName = "retention policy";

        public AgentRetentionPolicyConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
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
