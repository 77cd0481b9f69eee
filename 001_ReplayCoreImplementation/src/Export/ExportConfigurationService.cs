/*
 * Reads and writes each known agent's export configuration through that agent's own configuration
 * store rather than keeping a separate list. A stored configuration counts only when it has a
 * location, so both get methods treat one without a location like none. ReplaceAll makes the
 * stored set match a given list across all known agents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// The export (virtual standby) configurations of the machines, kept where the machines keep them: each machine's own export
    /// configurator (<c>Configuration.OfExport</c>), which the export queue, the machine and the agents' backup read too. A machine
    /// has a configuration here once it has an export location.
    /// </summary>
    public class ExportConfigurationService : IExportConfigurationService
    {
        private readonly IAgentsProvider _agentsProvider;

        public ExportConfigurationService(IAgentsProvider agentsProvider)
        {
            if (agentsProvider == null)
            {
                throw new ArgumentNullException("agentsProvider");
            }

            _agentsProvider = agentsProvider;
        }

        public IList<AgentExportConfiguration> GetAgentExportConfigurations()
        {
            // Agents whose configuration is null or has no location are left out of the list.
            return _agentsProvider.AllKnownAgents.Values.Select(agent => agent.Configuration.OfExport.Get()).Where(IsSet).ToList();
        }

        public AgentExportConfiguration GetAgentExportConfiguration(Guid agentId)
        {
            IAgent agent;
            if (!_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                return null;
            }

            var configuration = agent.Configuration.OfExport.Get();
            return IsSet(configuration) ? configuration : null;
        }

        public void SetAgentExportConfiguration(AgentExportConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            // The configuration's AgentId must name a known agent, because it is looked up with
            // the indexer rather than TryGetValue.
            _agentsProvider.AllKnownAgents[configuration.AgentId].Configuration.OfExport.Set(configuration);
        }

        public void DeleteAgentExportConfiguration(Guid agentId)
        {
            IAgent agent;
            // Deleting for an unknown agent does nothing.
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                agent.Configuration.OfExport.Delete();
            }
        }

        public void ReplaceAll(IEnumerable<AgentExportConfiguration> configurations)
        {
            // Null input is taken as an empty list, which deletes every known agent's
            // configuration. Two configurations with the same AgentId make ToDictionary throw
            // before anything is changed. Configurations for unknown agents are ignored, since the
            // loop runs only over known agents.
            var byAgent = (configurations ?? Enumerable.Empty<AgentExportConfiguration>()).ToDictionary(c => c.AgentId);
            foreach (var agent in _agentsProvider.AllKnownAgents.Values)
            {
                AgentExportConfiguration configuration;
                if (byAgent.TryGetValue(agent.Id, out configuration))
                {
                    agent.Configuration.OfExport.Set(configuration);
                }
                else
                {
                    agent.Configuration.OfExport.Delete();
                }
            }
        }

        private static bool IsSet(AgentExportConfiguration configuration)
        {
            return configuration != null && configuration.Location != null;
        }
    }
}
