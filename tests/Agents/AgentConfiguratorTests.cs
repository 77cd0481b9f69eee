/*
 * Tests of per-agent configurators that keep their settings in a ConfigurationService namespace
 * under a temporary folder of their own, which Dispose deletes after each test, since xUnit builds
 * a new instance per test and disposes it. Agents and services are InterfaceFake objects built
 * from dictionaries keyed by getter names such as get_Id. The tests check that a changed SQL
 * setting is announced and reloaded, that Get falls back to the default after Delete, and that
 * ReconnectVolumes rewrites the stored volumes from the agent's current ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.Core.Implementation.Transfer.Scheduling;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class AgentConfiguratorTests : IDisposable
    {
        /// <summary>
        /// The Guid in N format (32 hex digits, no dashes) gives each test instance its own folder,
        /// so no test reads settings another one stored.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "agent-config-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deleting with true removes the folder and all it holds; the check avoids a
            // DirectoryNotFoundException when nothing was ever written there.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void PerMachineSettingIsStoredInTheMachinesNamespaceAndAnnounced()
        {
            var agent = InterfaceFake.Create<IAgent>(new Dictionary<string, object> { { "get_Id", Guid.NewGuid() }, { "get_DisplayName", "sql-1" } });
            // The same namespace object is handed to the second configurator below, so both read
            // the same stored setting.
            var agentNamespace = new ConfigurationService(_folder).OpenChildNamespace("Agents").OpenChildNamespace(agent.Id.ToString());
            var configurator = new AgentSqlConfigurator(agent, agentNamespace);
            ConfigEventArgs<AgentSqlSettings> changed = null;
            // The handler keeps the last event args; Change must raise Changed before it returns
            // for the assertion below to see them.
            configurator.Changed += (sender, args) => changed = args;

            // Nothing is stored yet, so Get gives the default, with the nightly attachability
            // check off.
            Assert.False(configurator.Get().EnableNightlyAttachabilityCheck);
            configurator.Change(settings => settings.EnableNightlyAttachabilityCheck = true);

            Assert.True(changed.Config.EnableNightlyAttachabilityCheck);
            // A fresh configurator over the same namespace shows the value was stored, not just
            // held by the first one.
            Assert.True(new AgentSqlConfigurator(agent, agentNamespace).Get().EnableNightlyAttachabilityCheck);
            AgentSqlSettings stored;
            Assert.True(agentNamespace.TryReadSingleSetting(AgentSqlConfigurator.ConfigName, out stored));
        }

        [Fact]
        public void DeletedSettingFallsBackToTheDefault()
        {
            var agent = InterfaceFake.Create<IAgent>(new Dictionary<string, object> { { "get_Id", Guid.NewGuid() } });
            var agentNamespace = new ConfigurationService(_folder).OpenChildNamespace(agent.Id.ToString());
            var configurator = new AgentSqlConfigurator(agent, agentNamespace);

            // Set stores the flag on; Delete then removes the stored setting, so Get gives the
            // default again, where EnableNightlyLogTruncation is false.
            configurator.Set(new AgentSqlSettings { EnableNightlyLogTruncation = true });
            configurator.Delete();

            Assert.False(configurator.Get().EnableNightlyLogTruncation);
        }

        [Fact]
        public void ReconnectingVolumesKeepsTheDriverIdsItStores()
        {
            // Besides the id, the agent fake answers Status (Online) and LockObject; the other
            // dependencies are fakes with no answers.
            var agent = InterfaceFake.Create<IAgent>(new Dictionary<string, object> { { "get_Id", Guid.NewGuid() }, { "get_Status", AgentStatus.Online }, { "get_LockObject", new object() } });
            var agentNamespace = new ConfigurationService(_folder).OpenChildNamespace(agent.Id.ToString());
            var configurator = new AgentProtectionConfigurator(agent, InterfaceFake.Create<IEventGenerator>(new Dictionary<string, object>()), InterfaceFake.Create<IEncryptionKeyService>(new Dictionary<string, object>()),
                agentNamespace, InterfaceFake.Create<IAgentsSnapshotsAgendaProvider>(new Dictionary<string, object>()), InterfaceFake.Create<IAgentsProvider>(new Dictionary<string, object>()));
            Guid driverC = Guid.NewGuid(), driverD = Guid.NewGuid();
            // Stored before reconnecting: volume c with no driver id (Guid.Empty), shown as C:,
            // and volume d with driverD, shown as D:.
            agentNamespace.WriteSingleSetting(AgentProtectionConfigurator.ConfigName, new AgentProtectionConfiguration { ProtectionGroups = new AgentProtectionGroupConfigurationCollection
            {
                new AgentProtectionGroupConfiguration { VolumeNames = new AgentVolumeCollection { new AgentVolume("c", "C:", Guid.Empty), new AgentVolume("d", "D:", driverD) } },
            } });

            // The agent now reports c with driverC, and d with the same driver but shown as E:.
            configurator.ReconnectVolumes(new VolumesCollection
            {
                new Volume { Name = new VolumeName("c", "C:"), DriverId = driverC },
                new Volume { Name = new VolumeName("d", "E:"), DriverId = driverD },
            });

            // Single throws unless exactly one protection group is stored after the reconnect.
            var volumes = configurator.Get().ProtectionGroups.Single().VolumeNames;
            // Volumes are matched by the first part of their names: c takes driverC in place of
            // Guid.Empty, d keeps driverD but its display name becomes E:.
            Assert.Equal(new[] { driverC, driverD }, volumes.Select(x => x.LastDriverId));
            Assert.Equal(new[] { "C:", "E:" }, volumes.Select(x => x.DisplayName));
        }
    }
}
