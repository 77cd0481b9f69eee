/*
 * Tests for the command that queues persist-Core-state jobs, run against fakes. CreateCommand
 * wires a job service fake that records each pushed request into _pushed, an organizer fake that
 * reports _activeJobs as the active jobs, and the shared event generator fake. Each test builds
 * commands from that shared state, calls Execute, and checks what was pushed or raised.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.PersistCoreState.Scheduling;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Snapshot the Core state on a schedule: each run queues one persist job with the scheduled data
    /// kinds and the configured retention, unless one of the same kind is still active.
    /// </summary>
    public class ScheduledPersistCoreStateCommandTests
    {
        /// <summary>
        /// Filled by the fake PushJobToStart in CreateCommand, so an empty list means no job was
        /// queued.
        /// </summary>
        private readonly List<BackgroundJobRequest> _pushed = new List<BackgroundJobRequest>();
        /// <summary>
        /// Passed to the organizer fake as the live list, so jobs a test adds show up as active on
        /// the next Execute.
        /// </summary>
        private readonly List<IBackgroundJob> _activeJobs = new List<IBackgroundJob>();
        private readonly Fake<IEventGenerator> _events = new Fake<IEventGenerator>();

        [Fact]
        public void ARunQueuesAPersistJobWithTheScheduledKindsAndRetention()
        {
            CreateCommand(PersistCoreStateDataKinds.RepositoriesUsage).Execute();

            // Exactly one request must be pushed, and it must be the persist-state request type,
            // not just the base request.
            var request = Assert.IsType<PersistCoreStateJobRequest>(Assert.Single(_pushed));
            Assert.Equal(PersistCoreStateDataKinds.RepositoriesUsage, request.PersistCoreStateDataKind);
            // The retention comes from the service configuration built in CreateCommand (30 days),
            // not from the schedule configuration.
            Assert.Equal(TimeSpan.FromDays(30), request.RetentionInterval);
        }

        [Fact]
        public void NoJobIsQueuedForNoKindsOrWhileAJobOfTheSameKindIsActive()
        {
            // A schedule with no data kinds must queue nothing. _pushed is checked only at the
            // end, so one assertion covers both cases.
            CreateCommand(PersistCoreStateDataKinds.None).Execute();

            // An active job counts as a duplicate by its job type and the data kind in its
            // request, so only those two getters are faked.
            var active = new Fake<IBackgroundJob>()
                .Returns("get_JobType", BackgroundJobType.PersistCoreState)
                .Returns("get_Request", new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage })
                .Object;
            _activeJobs.Add(active);
            CreateCommand(PersistCoreStateDataKinds.RepositoriesUsage).Execute();

            Assert.Empty(_pushed);
        }

        [Fact]
        public void AFailedStartRaisesAnEventAndFailsTheRun()
        {
            var command = CreateCommand(PersistCoreStateDataKinds.RepositoriesUsage);
            // Replaces the recording job service so that the push itself fails.
            command.BackgroundJobService = new Fake<IBackgroundJobService>().On("PushJobToStart", _ => throw new InvalidOperationException("queue is closed")).Object;

            Assert.Throws<InvalidOperationException>(() => command.Execute());
            // The failure is reported through the event generator before the exception reaches the
            // caller.
            Assert.Contains("GenerateEvent", _events.Calls);
        }

        private ScheduledPersistCoreStateCommand CreateCommand(PersistCoreStateDataKinds kinds)
        {
            return new ScheduledPersistCoreStateCommand(
                new PersistCoreStateServiceConfiguration { RetentionInterval = TimeSpan.FromDays(30) },
                new ScheduledPersistCoreStateConfiguration { PersistCoreStateDataKinds = kinds })
            {
                // Casts the first argument to BackgroundJobRequest, so a push of any other type
                // fails the test with a cast error.
                BackgroundJobService = new Fake<IBackgroundJobService>().On("PushJobToStart", args => { _pushed.Add((BackgroundJobRequest)args[0]); return null; }).Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Returns("get_ActiveJobs", _activeJobs).Object,
                EventGenerator = _events.Object
            };
        }
    }
}
