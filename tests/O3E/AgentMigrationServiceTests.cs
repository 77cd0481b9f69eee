/*
 * Builds AgentMigrationService from a recovery points provider, a migration register, a
 * configuration service over a temp folder and an event generator, passing null for its other
 * dependencies. FakeRegister keeps progress in a dictionary the test seeds directly, and
 * FakeEvents collects the details of each MachineMigrationCouldNotStartEvent.
 * ConfigureAgentMigration is called for one agent whose progress already exists. The response must
 * list no jobs, one could-not-start event must name the agent, and the stored status must be
 * unchanged. The second test writes progress through a real AgentMigrationRegister and then builds
 * a new service over the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.O3E.Phantom.Migration;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Configuring the migration of agents from DVM to O3E: an agent that is already migrated, or
    /// whose migration still runs, gets no second migration but a could-not-start event.
    /// </summary>
    public class AgentMigrationServiceTests : IDisposable
    {
        /// <summary>
        /// A folder unique to each test instance, shared by the configuration service and, in the
        /// second test, by every register built over it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p4-migration-" + Guid.NewGuid().ToString("N"));
        private readonly FakeRegister _register = new FakeRegister();
        private readonly FakeEvents _events = new FakeEvents();
        private readonly AgentMigrationService _service;

        public AgentMigrationServiceTests()
        {
            _service = new AgentMigrationService(null, new FakeRecoveryPoints(), _register, null, new ConfigurationService(_folder), null, null, null, _events);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Completed, Running and Paused are each treated as an agent that is already migrated or
        /// still migrating.
        /// </summary>
        [Theory]
        [InlineData(MigrationStatus.Completed)]
        [InlineData(MigrationStatus.Running)]
        [InlineData(MigrationStatus.Paused)]
        public void AnAgentMigratedOrMigratingIsNotConfiguredAgain(MigrationStatus status)
        {
            var agentId = Guid.NewGuid();
            // The name agent-a is the same one FakeRecoveryPoints returns, so the event's name
            // alone does not show which of the two sources it came from.
            _register.Progress[agentId] = new AgentMigrationProgressInfo { AgentId = agentId, AgentDisplayName = "agent-a", Status = status };

            var response = _service.ConfigureAgentMigration(new GuidCollection { agentId }, Guid.NewGuid(), DateTime.UtcNow, false);

            Assert.Empty(response.JobsIdList);
            var details = Assert.Single(_events.CouldNotStart);
            Assert.Equal("agent-a", details.AgentName);
            // Refusing the agent must leave the progress the register already holds untouched.
            Assert.Equal(status, _register.Progress[agentId].Status);
        }

        [Fact]
        public void AMigrationKeptByTheRegisterIsKnownAfterARestart()
        {
            var agentId = Guid.NewGuid();
            // Progress is written through one register instance and read later through new ones,
            // so it must be kept in the folder rather than in memory.
            new AgentMigrationRegister(new ConfigurationService(_folder)).WriteAgentMigrationProgress(agentId,
                new AgentMigrationProgressInfo { AgentId = agentId, AgentDisplayName = "agent-a", Status = MigrationStatus.Running });

            // A second service over the same folder acts as the restarted Core; it shares only
            // that folder and the event list with the earlier register.
            var restarted = new AgentMigrationService(null, new FakeRecoveryPoints(), new AgentMigrationRegister(new ConfigurationService(_folder)), null, new ConfigurationService(_folder), null, null, null, _events);
            var response = restarted.ConfigureAgentMigration(new GuidCollection { agentId }, Guid.NewGuid(), DateTime.UtcNow, false);

            Assert.Empty(response.JobsIdList);
            Assert.Equal("agent-a", Assert.Single(_events.CouldNotStart).AgentName);
            // The status is read with yet another register and must still be Running after the
            // refusal.
            Assert.Equal(MigrationStatus.Running, new AgentMigrationRegister(new ConfigurationService(_folder)).ReadAgentMigrationProgress(agentId).Status);
        }

        private sealed class FakeRegister : IAgentMigrationRegisterInternal
        {
            /// <summary>
            /// Seeded directly by the test. ReadAgentsMigrationProgresses hands out this same
            /// dictionary, so changes made through it show up here.
            /// </summary>
            public Dictionary<Guid, AgentMigrationProgressInfo> Progress { get; } = new Dictionary<Guid, AgentMigrationProgressInfo>();

            public AgentMigrationProgressInfo ReadAgentMigrationProgress(Guid agentId)
            {
                // The indexer throws KeyNotFoundException for an unknown agent;
                // TryReadAgentMigrationProgress is the call that returns false instead.
                return Progress[agentId];
            }

            public bool TryReadAgentMigrationProgress(Guid agentId, out AgentMigrationProgressInfo progress)
            {
                return Progress.TryGetValue(agentId, out progress);
            }

            public IDictionary<Guid, AgentMigrationProgressInfo> ReadAgentsMigrationProgresses()
            {
                return Progress;
            }

            public void WriteAgentMigrationProgress(Guid agentId, AgentMigrationProgressInfo progress)
            {
                Progress[agentId] = progress;
            }

            public void DeleteAgentMigrationProgress(Guid agentId)
            {
                Progress.Remove(agentId);
            }

            /// <summary>
            /// Does nothing, since this fake keeps no volume image progress.
            /// </summary>
            public void DeleteVolumeImagesProgressInfo(Guid agentId)
            {
            }
        }

        private sealed class FakeEvents : IEventGenerator
        {
            public List<MachineMigrationDetailsInfo> CouldNotStart { get; } = new List<MachineMigrationDetailsInfo>();

            /// <summary>
            /// Only MachineMigrationCouldNotStartEvent is recorded and every other event type is
            /// ignored; the as-cast adds null if the details are not MachineMigrationDetailsInfo.
            /// </summary>
            public void GenerateEvent<TEvent, TEventDetailsInfo>(TEventDetailsInfo eventDetailsInfo)
                where TEvent : EventBase<TEventDetailsInfo>, new()
                where TEventDetailsInfo : EventDetailsInfo
            {
                if (typeof(TEvent) == typeof(MachineMigrationCouldNotStartEvent))
                {
                    CouldNotStart.Add(eventDetailsInfo as MachineMigrationDetailsInfo);
                }
            }

            /// <summary>
            /// The non-generic overload records nothing, so events raised through it are not
            /// counted.
            /// </summary>
            public void GenerateEvent(Type eventType, EventDetailsInfo eventDetailsInfo)
            {
            }
        }

        private sealed class FakeRecoveryPoints : IAgentsRecoveryPointsProvider
        {
            /// <summary>
            /// Every agent id gets the same display name, agent-a.
            /// </summary>
            public AgentRecoveryPointsInfo GetAgentRecoveryPointsInfo(Guid agentId, bool includeReplicated = true)
            {
                return new AgentRecoveryPointsInfo { AgentId = agentId, AgentDisplayName = "agent-a" };
            }

            public IEnumerable<AgentRecoveryPointsInfo> GetAgentsRecoveryPointsInfo(bool includeReplicated, bool includeRecoveryPointsOnly)
            {
                return Enumerable.Empty<AgentRecoveryPointsInfo>();
            }

            public IEnumerable<AgentRecoveryPointsInfo> GetRecoveryPointsOnlyAgentsRecoveryPointsInfo()
            {
                return Enumerable.Empty<AgentRecoveryPointsInfo>();
            }

            public AgentRecoveryPointsDetails GetAgentRecoveryPointDetails(AgentRecoveryPointsInfo recoveryPointsInfo, bool includeApplicationChecks)
            {
                return null;
            }

            public IRepository GetAgentRepository(Guid agentId)
            {
                return null;
            }

            public AgentMetadata GetLatestMetadataFromRecoveryPoints(Guid agentId, bool includeHidden)
            {
                return null;
            }
        }
    }
}
