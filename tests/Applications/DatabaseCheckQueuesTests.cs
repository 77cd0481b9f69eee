/*
 * Tests the Exchange mountability check queue and the Oracle integrity check queue against the
 * same kind of fakes as the checksum queue. StartJobsAs sets how a started job is faked for each
 * test and records every pushed request. Because ContinueWith only returns the job, no started
 * check ever finishes, and each test checks state right after two enqueues of the same recovery
 * point and agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.Oracle.IntegrityCheck;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The queues of the Exchange mountability check and of the Oracle integrity check (dbv) of recovery points.
    /// </summary>
    public class DatabaseCheckQueuesTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid in the name gives each test its own configuration folder, which Dispose
        /// removes afterwards.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p10-check-queues-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IBackgroundJobService> _backgroundJobService = new Fake<IBackgroundJobService>();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        private readonly Fake<IRecoveryPointsProvider> _recoveryPointsProvider = new Fake<IRecoveryPointsProvider>();
        private readonly List<BackgroundJobRequest> _startedRequests = new List<BackgroundJobRequest>();

        public DatabaseCheckQueuesTests()
        {
            _recoveryPointsProvider.Returns("GetRecoveryPoint", new Fake<IRecoveryPoint>().Returns("get_DisplayName", "RP 1").Object);
            // The default configuration has no job limits; the Oracle test replaces it with one
            // that allows no concurrent jobs.
            _backgroundJobService.Returns("ReadConfiguration", new BackgroundJobServiceConfiguration());
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Must be called before anything is enqueued, since the queues push jobs through this
        /// handler.
        /// </summary>
        private void StartJobsAs<TJob>() where TJob : class
        {
            _backgroundJobService.On("PushJobToStart", args =>
            {
                _startedRequests.Add((BackgroundJobRequest)args[0]);
                var job = new Fake<TJob>();
                // The continuation is dropped and the job is returned, so jobs stay running and
                // the queue can keep chaining calls.
                job.On("ContinueWith", _ => job.Object);
                return job.Object;
            });
        }

        [Fact]
        public void ASecondMountabilityCheckOfARecoveryPointBeingCheckedReturnsTheRunningCheck()
        {
            StartJobsAs<IMountabilityCheckJob>();
            // This queue takes no event generator, so this test asserts no events.
            var queue = new MountabilityCheckQueueService(new ConfigurationService(_folder), new MountabilityCheckQueueEntryFactory(_backgroundJobService.Object),
                _recoveryPointsProvider.Object, _backgroundJobService.Object);
            var agentId = Guid.NewGuid();

            var first = queue.EnqueueMountabilityCheck(new MountabilityCheckJobRequest { RecoveryPointId = "rp1", AgentIds = new AgentIdsCollection { agentId } });
            var second = queue.EnqueueMountabilityCheck(new MountabilityCheckJobRequest { RecoveryPointId = "rp1", AgentIds = new AgentIdsCollection { agentId } });

            Assert.Same(first, second);
            // The running entry is returned again and no second job is started.
            Assert.Equal(MountabilityCheckQueueEntryStatus.Running, first.Status);
            Assert.Single(_startedRequests);
            Assert.Equal(new[] { first }, queue.QueueContents);
        }

        [Fact]
        public void AnOracleIntegrityCheckRequestedAgainWhileWaitingReplacesTheWaitingOne()
        {
            StartJobsAs<IOracleIntegrityCheckJob>();
            var settings = new BackgroundJobServiceConfiguration();
            settings.BackgroundJobSettings.Add(new BackgroundJobSettings { JobType = BackgroundJobType.OracleIntegrityCheck, MaxConcurrentJobs = 0 });
            // This later Returns setup is what the Oracle queue is expected to read, overriding
            // the default from the constructor.
            _backgroundJobService.Returns("ReadConfiguration", settings);
            var queue = new OracleIntegrityCheckQueueService(new ConfigurationService(_folder), new OracleIntegrityCheckQueueEntryFactory(_backgroundJobService.Object),
                _recoveryPointsProvider.Object, _backgroundJobService.Object, _eventGenerator.Object);
            var agentId = Guid.NewGuid();

            var first = queue.EnqueueOracleIntegrityCheck(new OracleIntegrityCheckJobRequest { RecoveryPointId = "rp1", AgentIds = new AgentIdsCollection { agentId } });
            var second = queue.EnqueueOracleIntegrityCheck(new OracleIntegrityCheckJobRequest { RecoveryPointId = "rp1", AgentIds = new AgentIdsCollection { agentId } });

            Assert.Same(first, second);
            // With a limit of zero, both requests stay waiting as one entry, and no job is ever
            // started.
            Assert.Equal(OracleIntegrityCheckQueueEntryStatus.InQueue, first.Status);
            Assert.Empty(_startedRequests);
            // The event types come from the first generic argument of each GenerateEvent entry on
            // the fake, in order.
            var raised = _eventGenerator.Methods.Where(m => m.Name == "GenerateEvent").Select(m => m.GetGenericArguments()[0]);
            Assert.Equal(new[] { typeof(OracleIntegrityCheckRequestUpdatedForAgentEvent) }, raised);
        }
    }
}
