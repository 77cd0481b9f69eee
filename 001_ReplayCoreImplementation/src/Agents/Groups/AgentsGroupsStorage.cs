using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Agents.Groups
{
    /// <summary>
    /// Groups of machines live in the "AgentsGroups" configuration section. Writes lock, then read,
    /// change and write the whole section so concurrent edits aren't lost.
    /// </summary>
    public class AgentsGroupsStorage : ConfigurableService<AgentsGroupsStorageConfiguration>, IAgentsGroupsStorage
    {
        public const string ServiceConfigurationName = "AgentsGroups";

        private readonly object _lock = new object();
        private readonly IAgentsProvider _agentsProvider;

        public AgentsGroupsStorage(IConfigurationService configurationService, IAgentsStorage agentsStorage)
            : base(configurationService, ServiceConfigurationName, autoSubscribe: true)
        {
            _agentsProvider = agentsStorage;
        }

        /// <summary>
        /// A new dictionary on each call, built from the stored groups; changes to it are not stored.
        /// </summary>
        public IDictionary<Guid, IAgentsGroup> Groups
        {
            get
            {
                return CurrentConfiguration.Groups
                    .GroupBy(x => x.Id)
                    .ToDictionary(x => x.Key, x => (IAgentsGroup)new AgentsGroup(x.First(), _agentsProvider));
            }
        }

        /// <summary>
        /// Stores the group, replacing a stored group of the same id.
        /// </summary>
        public IAgentsGroup AddOrUpdate(AgentsGroupConfiguration group)
        {
            lock (_lock)
            {
                var configuration = ReadConfiguration();
                configuration.Groups.RemoveAll(x => x.Id == group.Id);
                configuration.Groups.Add(group);
                WriteConfiguration(configuration);
            }

            return new AgentsGroup(group, _agentsProvider);
        }

        /// <summary>
        /// An unknown id writes nothing.
        /// </summary>
        public void Remove(Guid groupId)
        {
            lock (_lock)
            {
                var configuration = ReadConfiguration();
                if (configuration.Groups.RemoveAll(x => x.Id == groupId) > 0)
                {
                    WriteConfiguration(configuration);
                }
            }
        }
    }
}
