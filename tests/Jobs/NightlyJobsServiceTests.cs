/*
 * Builds a NightlyJobsService on a temp folder, with InterfaceFake proxies for most collaborators,
 * so their members return defaults. The event generator fake is kept so tests can read its Calls.
 * The services container fake answers its shutdown token. Descriptors made by Descriptor wire Get
 * and Set to the _enabled dictionary, so the tests see the service's setting writes there. The
 * restore test instead uses the started Core's own service and an added agent. It saves the
 * configuration to a backup folder, changes a setting, and restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.NightlyJobs;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class NightlyJobsServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-nightly-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept as a field so a test can look for GenerateEvent among its recorded calls.
        /// </summary>
        private readonly InterfaceFake<IEventGenerator> _events = new InterfaceFake<IEventGenerator>();
        /// <summary>
        /// Backs the Get and Set delegates of every descriptor; a missing id reads as disabled.
        /// </summary>
        private readonly Dictionary<NightlyJobId, bool> _enabled = new Dictionary<NightlyJobId, bool>();
        private readonly NightlyJobsService _service;

        public NightlyJobsServiceTests()
        {
            var configuration = new ConfigurationService(_folder);
            // Every fake member without a handler returns its type's default, which is null for
            // interface-typed members.
            _service = new NightlyJobsService(configuration, new InterfaceFake<IBackgroundJobsOrganizer>().Object,
                new InterfaceFake<IAgentsProvider>().Object, new InterfaceFake<IAgentsServiceEventsProvider>().Object, _events.Object,
                new WhiteLabelingService(configuration),
                new InterfaceFake<IServicesContainer>().On("get_ShutdownCancellationToken", _ => CancellationToken.None).Object, null);
        }

        public void Dispose()
        {
            _service.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void RegisteredJobIsListedWithItsSetting()
        {
            // Set before registering, so the service reads the job as enabled through Get.
            _enabled[NightlyJobId.AttachabilityCheck] = true;
            _service.RegisterNightlyJob(Descriptor(NightlyJobId.AttachabilityCheck));

            // Single holds because this fresh service has only the one job registered.
            var job = _service.GetNightlyJobsSettingsLight().Jobs.Single();

            Assert.Equal(NightlyJobId.AttachabilityCheck, job.Id);
            Assert.True(job.IsEnabled);
        }

        [Fact]
        public void ChangedSettingsReachTheJobAndAreAnnounced()
        {
            _enabled[NightlyJobId.LogTruncationForSql] = true;
            _service.RegisterNightlyJob(Descriptor(NightlyJobId.LogTruncationForSql));
            var settings = _service.GetNightlyJobsSettingsLight();
            // Changes only the returned settings object; the service sees it through
            // SetNightlyJobsSettings.
            settings.Jobs.Single().IsEnabled = false;

            _service.SetNightlyJobsSettings(settings);

            // The new value reached the job through its Set delegate, which wrote false into
            // _enabled.
            Assert.False(_enabled[NightlyJobId.LogTruncationForSql]);
            // Only the method name is checked, not the event's arguments.
            Assert.Contains(_events.Calls, c => c.Key == "GenerateEvent");
            Assert.False(_service.GetNightlyJobsSettingsLight().Jobs.Single().IsEnabled);
        }

        [Fact]
        public void RegisteringAgainReplacesTheEarlierJob()
        {
            _service.RegisterNightlyJob(Descriptor(NightlyJobId.AttachabilityCheck));
            // The same id twice leaves one listed job, not two.
            _service.RegisterNightlyJob(Descriptor(NightlyJobId.AttachabilityCheck));

            Assert.Single(_service.GetNightlyJobsSettingsLight().Jobs);
        }

        [Fact]
        public void JobWithoutIdOrActionIsRefused()
        {
            // Unknown as the id is refused, and so is null in the action's place, both with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _service.RegisterNightlyJob(Descriptor(NightlyJobId.Unknown)));
            Assert.Throws<ArgumentException>(() => _service.RegisterNightlyJob(new NightlyJobDescriptor(null, _ => new Guid[0],
                Get, Set, default(NightlyJobPriority), new[] { NightlyJobId.AttachabilityCheck })));
        }

        [Fact]
        public void SettingsOfAJobNobodyRegisteredAreRefused()
        {
            var settings = _service.GetNightlyJobsSettingsLight();
            // Settings for an id that no descriptor registered make the service throw
            // KeyNotFoundException.
            settings.Jobs.Add(new NightlyJobSettings { Id = NightlyJobId.ExchangeChecksumCheckJob, IsEnabled = true });

            Assert.Throws<KeyNotFoundException>(() => _service.SetNightlyJobsSettings(settings));
        }

        [Fact]
        public void ARestoreBringsBackTheSettingOfAMachine()
        {
            // A backup folder separate from _folder, deleted by hand after Run.
            var folder = Path.Combine(Path.GetTempPath(), "p2-nightly-backup-" + Guid.NewGuid().ToString("N"));
            StartedCore.Run(() =>
            {
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var agent = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                agent.Configuration.ProtectionSettings.Set(settings);
                Container.Current.Resolve<IAgentsService>().AddAgent(agent, false);
                var service = (NightlyJobsService)Container.Current.Resolve<INightlyJobsService>();
                // Re-reads the agent's setting under the retention enforcement job on every call;
                // Single fails if the job or the agent is missing.
                Func<bool> agentSetting = () => service.GetNightlyJobsSettings().Jobs.Single(x => x.Id == NightlyJobId.AgentsRetentionPoliciesEnforcement).Agents.Single(x => x.AgentId == agent.Id).IsEnabled;
                var saved = agentSetting();
                using (var backup = ServicesConfigurationBackupContainer.Create(folder))
                {
                    // The service writes into its own container in the backup, and Commit
                    // completes the backup.
                    service.SaveConfiguration(backup.GetContainerForService(service.GetType()));
                    backup.Commit();
                }

                var changed = service.GetNightlyJobsSettings();
                // Flipped to the opposite value, so the restore has something to undo.
                changed.Jobs.Single(x => x.Id == NightlyJobId.AgentsRetentionPoliciesEnforcement).Agents.Single(x => x.AgentId == agent.Id).IsEnabled = !saved;
                service.SetNightlyJobsSettings(changed);
                using (var backup = ServicesConfigurationBackupContainer.Open(folder))
                {
                    service.RestoreConfiguration(backup.GetContainerForService(service.GetType()));
                }

                // The restore brought back the saved value, overriding the change.
                Assert.Equal(saved, agentSetting());
            });
            Directory.Delete(folder, true);
        }

        private NightlyJobDescriptor Descriptor(NightlyJobId id)
        {
            // The job's delegates return empty id arrays, and its settings go through Get and Set.
            return new NightlyJobDescriptor((token, transaction, agents) => new Guid[0], _ => new Guid[0], Get, Set,
                default(NightlyJobPriority), new[] { id });
        }

        private NightlySettings Get(NightlyJobId id, Guid agentId)
        {
            bool enabled;
            // agentId is ignored, so one flag per job applies to every agent, and unknown ids read
            // as false.
            return new NightlySettings { IsNightlyJobEnabled = _enabled.TryGetValue(id, out enabled) && enabled };
        }

        private void Set(NightlyJobId id, Guid agentId, NightlySettings settings)
        {
            _enabled[id] = settings.IsNightlyJobEnabled;
        }
    }
}
