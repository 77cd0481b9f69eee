using System;
using System.Collections.Generic;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// Where the export (virtual standby) configurations of the agents are kept, one per agent.
    /// </summary>
    public interface IExportConfigurationService
    {
        IList<AgentExportConfiguration> GetAgentExportConfigurations();

        /// <summary>The configuration of the agent, or null.</summary>
        AgentExportConfiguration GetAgentExportConfiguration(Guid agentId);

        /// <summary>Adds or replaces the configuration of its <see cref="AgentExportConfiguration.AgentId"/>.</summary>
        void SetAgentExportConfiguration(AgentExportConfiguration configuration);

        void DeleteAgentExportConfiguration(Guid agentId);

        /// <summary>Replaces every configuration with the given ones.</summary>
        void ReplaceAll(IEnumerable<AgentExportConfiguration> configurations);
    }
}
