/*
 * Base classes that let a service back up and restore per-agent configuration, either alongside
 * its own settings or instead of them. Subclasses choose the agent configuration section through
 * SelectConfigurator. Saving writes each agent's section under the agent's id string. Restoring
 * reads entries back, matches them to known agents by parsing their names as GUIDs, and hands each
 * one to that agent's configurator. AgentsOnlyConfigurableService takes its agents from an
 * abstract collection, while AgentsConfigurableService adds the agent entries to the inherited
 * service-level backup and uses the provider's protected agents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Configuring;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Configuring
{
    /// <summary>
    /// Adds only the SelectConfigurator hook on top of the configurable service, so derived classes
    /// share one way of finding an agent's section.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = @"Currently there is no need to inherit the entire disposing mechanism from ServicesHostedService as agents are just a portion of our services and they do not hold any `IDisposable` data")]
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry", Justification = "For readability.")]
    public abstract class AgentsConfigurableServiceBase<TServiceConfig, TAgentConfig> : ConfigurableService<TServiceConfig>
        where TServiceConfig : class, new()
        where TAgentConfig : class
    {
        protected AgentsConfigurableServiceBase(IConfigurationService configurationService, string configurationName, bool persistDefaultConfiguration)
            : base(configurationService, configurationName, persistDefaultConfiguration)
        {
        }

        /// <summary>
        /// Maps an agent's configuration controller to the TAgentConfig configurator that backup
        /// and restore read and write.
        /// </summary>
        protected abstract IConfigurator<TAgentConfig> SelectConfigurator(IAgentConfigurationController agentConfigurationController);
    }

    /// <summary>
    /// Backup support for services that keep only per-agent settings; AgentsBackupRestoreCollection
    /// decides which agents are saved.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not applicable in this case.")]
	[SuppressMessage("ReSharper", "RedundantExtendsListEntry", Justification = "For readability.")]
	public abstract class AgentsOnlyConfigurableService<TAgentConfig> : BaseService, IBackupableService
        where TAgentConfig : class
    {
        protected AgentsOnlyConfigurableService(IAgentsProvider agentsProvider)
        {
            AgentsProvider = agentsProvider;
        }

        protected IAgentsProvider AgentsProvider { get; private set; }

        protected abstract IConfigurator<TAgentConfig> SelectConfigurator(IAgentConfigurationController agentConfigurationController);

        protected abstract IEnumerable<IAgent> AgentsBackupRestoreCollection { get; }

        public virtual void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            foreach (var agent in AgentsBackupRestoreCollection)
            {
                // Each agent's current section is read through its configurator and stored under
                // agent.Id.ToString(), the same name that RestoreConfiguration later parses back.
                servicesConfigurationBackupContainer.WriteObject(SelectConfigurator(agent.Configuration).Get(), agent.Id.ToString());
            }
        }

        public virtual void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            var entries = servicesConfigurationBackupContainer.GetDataEntries();

            foreach (var entry in entries)
            {
                Guid agentGuid;
                IAgent agent;

                // Entries that are not GUIDs, or that name an agent AllKnownAgents no longer
                // contains, are skipped without error. For example, an entry for an agent removed
                // since the backup is dropped. The lookup uses all known agents, not only the
                // backup collection.
                if (!Guid.TryParse(entry, out agentGuid) ||
                    !AgentsProvider.AllKnownAgents.TryGetValue(agentGuid, out agent))
                {
                    continue;
                }

                var config = servicesConfigurationBackupContainer.ReadObject<TAgentConfig>(entry);
                var configurator = SelectConfigurator(agent.Configuration);
                configurator.Set(config);
            }
        }
    }

	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = @"Currently there is no need to inherit the entire disposing mechanism from ServicesHostedService as agents are just a portion of our services and they do not hold any `IDisposable` data")]
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry", Justification = "For readability.")]
    public abstract class AgentsConfigurableService<TServiceConfig, TAgentConfig> :
        AgentsConfigurableServiceBase<TServiceConfig, TAgentConfig>
        where TServiceConfig : class, new()
        where TAgentConfig : class
    {
        protected AgentsConfigurableService(IAgentsProvider agentsProvider, IConfigurationService configurationService, string configurationName, bool persistDefaultConfiguration)
            : base(configurationService, configurationName, persistDefaultConfiguration)
        {
            AgentsProvider = agentsProvider;
        }

        protected IAgentsProvider AgentsProvider { get; private set; }

        /// <summary>
        /// The inherited save runs first, and then each protected agent's section is added under
        /// its id string.
        /// </summary>
        public override void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            base.SaveConfiguration(servicesConfigurationBackupContainer);

            foreach (var agent in AgentsProvider.ProtectedAgents.Values)
            {
                servicesConfigurationBackupContainer.WriteObject(SelectConfigurator(agent.Configuration).Get(), agent.Id.ToString());
            }
        }

        /// <summary>
        /// The inherited restore runs first. Each entry named by a known agent's GUID is then
        /// applied to that agent, and other entries are skipped.
        /// </summary>
        public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            base.RestoreConfiguration(servicesConfigurationBackupContainer);

            var entries = servicesConfigurationBackupContainer.GetDataEntries();

            foreach (var entry in entries)
            {
                Guid agentGuid;
                IAgent agent;

                if (!Guid.TryParse(entry, out agentGuid) ||
                    !AgentsProvider.AllKnownAgents.TryGetValue(agentGuid, out agent))
                {
                    continue;
                }

                SelectConfigurator(agent.Configuration).Set(servicesConfigurationBackupContainer.ReadObject<TAgentConfig>(entry));
            }
        }

        /// <summary>
        /// Empty override, so a change to the service-level settings triggers no action here.
        /// </summary>
        protected override void ApplyConfiguration(TServiceConfig oldConfiguration, TServiceConfig newConfiguration)
        {
        }
    }
}
