/*
 * Builds an AgentsService over a ConfigurationService in a temporary folder. Only the machine
 * factory, machine storage, configuration, service events and event generator do anything; the
 * rest are bare fakes. Machine settings are written under the "Agents" namespace, keyed by machine
 * id, before the service is built. Building the service is all each test does before reading its
 * list, so loading happens during construction. The fake event generator records its calls, so a
 * test can check that no event was raised.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation;
using Replay.Core.Implementation.Agents;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Listing the machines the Core protects (loaded from their stored settings when the agents service starts),
    /// and renaming one.
    /// </summary>
    public class AgentsServiceTests : IDisposable
    {
        /// <summary>
        /// Unique per test class instance; Dispose deletes it if a test created it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "agents-service-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Records each call made on it, read through Calls.
        /// </summary>
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();
        /// <summary>
        /// A real storage, so AgentsLoaded and the loaded machines can be checked.
        /// </summary>
        private readonly AgentsStorage _storage = new AgentsStorage();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void StoredMachinesAreListedOnceTheServiceStarts()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var configuration = new ConfigurationService(_folder);
            // The key is the id's string form; the last assertion checks that the service maps it
            // back to the same Guid.
            configuration.OpenChildNamespace("Agents").WriteSingleSetting(first.ToString(), new AgentProtectionSettings { DisplayName = "sales", AgentType = AgentType.ProtectedAgent });
            configuration.OpenChildNamespace("Agents").WriteSingleSetting(second.ToString(), new AgentProtectionSettings { DisplayName = "mail", AgentType = AgentType.ProtectedAgent });

            // Nothing is called on the service before reading, so loading has to happen while it
            // is constructed.
            var service = Create(configuration);

            Assert.True(_storage.AgentsLoaded);
            // Sorted, so the order in which the service lists machines doesn't matter.
            Assert.Equal(new[] { "mail", "sales" }, service.GetAgentInfos().Select(x => x.DisplayName).OrderBy(x => x).ToArray());
            Assert.Equal(first, service.GetAgentInfos().Single(x => x.DisplayName == "sales").Id);
        }

        [Fact]
        public void RenamingOnlyInLetterCaseChangesNothing()
        {
            var id = Guid.NewGuid();
            var configuration = new ConfigurationService(_folder);
            configuration.OpenChildNamespace("Agents").WriteSingleSetting(id.ToString(), new AgentProtectionSettings { DisplayName = "sales", AgentType = AgentType.ProtectedAgent });
            var service = Create(configuration);
            var agent = service.AgentsProvider.AllKnownAgents[id];

            // "SALES" differs from "sales" only in letter case.
            service.ChangeAgentDisplayName(agent, "SALES");

            Assert.Equal("sales", agent.DisplayName);
            // No GenerateEvent call may be recorded for this rename.
            Assert.DoesNotContain("GenerateEvent", _events.Calls);
        }

        private AgentsService Create(ConfigurationService configuration)
        {
            // The factory reads the machine id from args[0] and the settings from args[1]. Each
            // machine it makes returns that id and display name from its getters and from GetInfo.
            var agentFactory = new Fake<IAgentFactory>().On("Create", args =>
            {
                var settings = (AgentProtectionSettings)args[1];
                return new Fake<IAgent>()
                    .Returns("get_Id", args[0])
                    .Returns("get_DisplayName", settings.DisplayName)
                    .Returns("GetInfo", new AgentInfo { Id = (Guid)args[0], DisplayName = settings.DisplayName })
                    .Object;
            });

            // Twenty-four dependencies, passed in the constructor's order; any call that reaches a
            // bare fake gets only its default behaviour.
            return new AgentsService(
                new Fake<IAgentClientFactory>().Object,
                new Fake<ICertificateService>().Object,
                new Fake<IRepositoriesProvider>().Object,
                agentFactory.Object,
                new Fake<IBackgroundJobsProvider>().Object,
                new Fake<IMetadataCacheService>().Object,
                new Fake<ICommonMetadataService>().Object,
                _storage,
                new Fake<IAgentsMetadataHelper>().Object,
                new Fake<IAgentJobsCanceler>().Object,
                new Fake<IAgentsValidationHelperInternal>().Object,
                new Fake<IAgentsConnectionHelperInternal>().Object,
                new Fake<IAgentVolumesFiltrationHelper>().Object,
                configuration,
                new AgentsServiceEvents(),
                new Fake<IRecoveryPointsProvider>().Object,
                new Fake<IAgentsRecoveryPointsProvider>().Object,
                new Fake<IRemoteCoresProvider>().Object,
                _events.Object,
                new Fake<IRecoveryPointsService>().Object,
                new Fake<IVersionLimitationManager>().Object,
                new Fake<IBatchProtectionPauseManager>().Object,
                new Fake<IServicesContainer>().Object,
                new Fake<ICoreSettingsService>().Object);
        }
    }
}
