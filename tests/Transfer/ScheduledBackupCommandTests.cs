/*
 * Runs ScheduledBackupCommand over a schedule whose last archived point sits at a fixed UTC time.
 * The recovery point provider returns one point with a creation time each test chooses. Pushed job
 * requests collect in _pushed and event calls in _events, so each test can read what a run queued
 * or raised. A newer point queues one archive; a point at the same time queues nothing and raises
 * an event. A failing push raises an event and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Backup.Scheduling;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Scheduled archive: a run queues an archive of what is new since the last archive, or raises a
    /// skipped event when nothing is new.
    /// </summary>
    public class ScheduledBackupCommandTests
    {
        /// <summary>
        /// A fixed UTC time, so the expected start date can be computed from it.
        /// </summary>
        private static readonly DateTime LastArchived = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly List<BackgroundJobRequest> _pushed = new List<BackgroundJobRequest>();
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void ANewerRecoveryPointQueuesAnArchiveFromJustAfterTheLastArchivedPoint()
        {
            var configuration = CreateConfiguration();
            // The newest point is one hour newer than the last archive, so there is something new
            // to archive.
            CreateCommand(configuration, LastArchived.AddHours(1)).Execute();

            var request = Assert.IsType<BackupJobRequest>(Assert.Single(_pushed));
            Assert.Equal(new[] { _agentId }, request.AgentIds.ToArray());
            Assert.Equal(configuration.Id, request.ScheduleConfigurationId);
            // The start date is the last archived time plus 100 ms, e.g. 12:00:00.000 becomes
            // 12:00:00.100. The archived range therefore begins just after that point.
            Assert.Equal(LastArchived.AddMilliseconds(100), request.StartDate);
            Assert.Empty(_events.Calls);
        }

        [Fact]
        public void NothingNewSinceTheLastArchiveQueuesNothingAndRaisesTheSkippedEvent()
        {
            // The newest point has exactly the last archived time, which counts as nothing new.
            CreateCommand(CreateConfiguration(), LastArchived).Execute();

            Assert.Empty(_pushed);
            Assert.Contains("GenerateEvent", _events.Calls);
        }

        [Fact]
        public void AFailedStartRaisesAnEventAndFailsTheRun()
        {
            var command = CreateCommand(CreateConfiguration(), LastArchived.AddHours(1));
            // The job service is replaced after construction so that the push throws. The
            // exception must surface from Execute, and an event is still raised.
            command.BackgroundJobService = new Fake<IBackgroundJobService>().On("PushJobToStart", _ => throw new InvalidOperationException("queue is closed")).Object;

            Assert.Throws<InvalidOperationException>(() => command.Execute());
            Assert.Contains("GenerateEvent", _events.Calls);
        }

        private ScheduledBackupJobConfiguration CreateConfiguration()
        {
            var configuration = new ScheduledBackupJobConfiguration
            {
                Id = Guid.NewGuid(),
                Location = new LocalBackupLocation { RecycleAction = SegmentRecycleAction.Archive },
                LastArchivedRecoveryPointTimestamp = LastArchived
            };
            configuration.AgentIds.Add(_agentId);
            return configuration;
        }

        private ScheduledBackupCommand CreateCommand(ScheduledBackupJobConfiguration configuration, DateTime newestPoint)
        {
            // The fake answers the getter get_UtcCreateTimestamp with the given time. The provider
            // returns this one point for every query.
            var point = new Fake<IRecoveryPoint>().Returns("get_UtcCreateTimestamp", newestPoint).Object;
            var points = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>().Returns("get_Values", new[] { point }).Object;
            return new ScheduledBackupCommand(configuration)
            {
                BackgroundJobService = new Fake<IBackgroundJobService>().On("PushJobToStart", args => { _pushed.Add((BackgroundJobRequest)args[0]); return null; }).Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points).Object,
                EventGenerator = _events.Object
            };
        }
    }
}
