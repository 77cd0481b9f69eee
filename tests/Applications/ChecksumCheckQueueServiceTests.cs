/*
 * Tests the Exchange checksum check queue against fakes of the background job service, the event
 * generator and the recovery point provider. PushJobToStart records each started request in
 * _startedRequests and returns a fake job. That job stores the continuation registered for the
 * Completed status in _completions, so a test finishes a check by invoking it. ReadConfiguration
 * always returns the single _jobSettings object, so a test sets the concurrent job limit simply by
 * adding to it before it enqueues anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The queue of Exchange checksum checks (EDB checksum check of the recovery points): one check per recovery
    /// point and per agent at a time, at most as many as the background job settings allow.
    /// </summary>
    public class ChecksumCheckQueueServiceTests : IDisposable
    {
        /// <summary>
        /// The folder name includes a new Guid, so each test instance gets its own configuration
        /// folder, which Dispose removes after the test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p10-checksum-queue-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IBackgroundJobService> _backgroundJobService = new Fake<IBackgroundJobService>();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        private readonly Fake<IRecoveryPointsProvider> _recoveryPointsProvider = new Fake<IRecoveryPointsProvider>();
        /// <summary>
        /// The object starts with no job settings; tests that need a limit add a ChecksumCheck
        /// entry to it.
        /// </summary>
        private readonly BackgroundJobServiceConfiguration _jobSettings = new BackgroundJobServiceConfiguration();
        private readonly List<ChecksumCheckJobRequest> _startedRequests = new List<ChecksumCheckJobRequest>();
        /// <summary>
        /// Only continuations registered for JobStatusFlags.Completed are kept; any others are
        /// ignored.
        /// </summary>
        private readonly List<Action> _completions = new List<Action>();
        private readonly ChecksumCheckQueueService _queue;

        public ChecksumCheckQueueServiceTests()
        {
            var recoveryPoint = new Fake<IRecoveryPoint>().Returns("get_DisplayName", "RP 1");
            _recoveryPointsProvider.Returns("GetRecoveryPoint", recoveryPoint.Object);
            _backgroundJobService.Returns("ReadConfiguration", _jobSettings);
            // The handler returns the fake job itself, so the queue holds a job object it can
            // attach continuations to.
            _backgroundJobService.On("PushJobToStart", args =>
            {
                _startedRequests.Add((ChecksumCheckJobRequest)args[0]);
                var job = new Fake<IChecksumCheckJob>();
                job.On("ContinueWith", continuation =>
                {
                    if ((JobStatusFlags)continuation[1] == JobStatusFlags.Completed)
                    {
                        _completions.Add((Action)continuation[0]);
                    }
                    // Returning the same job lets the queue chain several ContinueWith calls.
                    return job.Object;
                });
                return job.Object;
            });

            // The entry factory and the queue share the same background job fake, so jobs started
            // by either one end up in _startedRequests.
            _queue = new ChecksumCheckQueueService(new ConfigurationService(_folder), new ChecksumCheckQueueEntryFactory(_backgroundJobService.Object),
                _recoveryPointsProvider.Object, _backgroundJobService.Object, _eventGenerator.Object);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static ChecksumCheckJobRequest Request(string recoveryPointId, Guid agentId)
        {
            return new ChecksumCheckJobRequest { RecoveryPointId = recoveryPointId, AgentIds = new AgentIdsCollection { agentId } };
        }

        private Type[] RaisedEvents()
        {
            // Lists the event types of the fake's GenerateEvent entries, taken from their first
            // generic argument, in order.
            return _eventGenerator.Methods.Where(m => m.Name == "GenerateEvent").Select(m => m.GetGenericArguments()[0]).ToArray();
        }

        [Fact]
        public void ASecondRequestForARecoveryPointBeingCheckedIsSkipped()
        {
            var agentId = Guid.NewGuid();

            // No limit is configured in this test, and the first request is expected to start
            // right away.
            var first = _queue.EnqueueChecksumCheck(Request("rp1", agentId));
            var second = _queue.EnqueueChecksumCheck(Request("rp1", agentId));

            Assert.Same(first, second);
            Assert.Equal(ChecksumCheckQueueEntryStatus.Processing, first.Status);
            Assert.Single(_startedRequests);
            // The duplicate starts no second job; the only effect is a single skipped event.
            Assert.Equal(new[] { typeof(ChecksumCheckSkippedForAgentEvent) }, RaisedEvents());
        }

        [Fact]
        public void AtTheJobLimitARequestWaitsAndALaterOneForTheSameRecoveryPointReplacesIt()
        {
            // A limit of zero concurrent jobs keeps every request waiting in the queue.
            _jobSettings.BackgroundJobSettings.Add(new BackgroundJobSettings { JobType = BackgroundJobType.ChecksumCheck, MaxConcurrentJobs = 0 });
            var agentId = Guid.NewGuid();

            var first = _queue.EnqueueChecksumCheck(Request("rp1", agentId));
            var second = _queue.EnqueueChecksumCheck(Request("rp1", agentId));

            // A waiting entry is updated in place, so the second call returns the same object and
            // raises an updated event, not a skipped one.
            Assert.Same(first, second);
            Assert.Equal(ChecksumCheckQueueEntryStatus.Queued, first.Status);
            Assert.Empty(_startedRequests);
            Assert.Equal(new[] { typeof(ChecksumCheckRequestUpdatedForAgentEvent) }, RaisedEvents());
        }

        [Fact]
        public void AFinishedCheckLeavesTheQueueAndStartsTheNextWaitingOne()
        {
            // With a limit of one, rp1 starts and rp2 has to wait.
            _jobSettings.BackgroundJobSettings.Add(new BackgroundJobSettings { JobType = BackgroundJobType.ChecksumCheck, MaxConcurrentJobs = 1 });

            var first = _queue.EnqueueChecksumCheck(Request("rp1", Guid.NewGuid()));
            var second = _queue.EnqueueChecksumCheck(Request("rp2", Guid.NewGuid()));
            Assert.Equal(ChecksumCheckQueueEntryStatus.Queued, second.Status);

            // Only rp1's job has started, so exactly one completion is stored; invoking it plays
            // the end of that job.
            _completions.Single()();

            Assert.Equal(ChecksumCheckQueueEntryStatus.Completed, first.Status);
            Assert.Equal(ChecksumCheckQueueEntryStatus.Processing, second.Status);
            // The order shows rp2 was started only after rp1 finished.
            Assert.Equal(new[] { "rp1", "rp2" }, _startedRequests.Select(r => r.RecoveryPointId));
            Assert.Equal(new[] { second }, _queue.QueueContents);
        }

        [Fact]
        public void DeletingARecoveryPointCancelsEveryEntryOfIt()
        {
            EventHandler<RecoveryPointEventArgs> recoveryPointDeleted = null;
            // The add accessor is void, so the handler returns null; it only captures the delegate
            // the queue subscribes.
            _recoveryPointsProvider.On("add_RecoveryPointDeleted", args => { recoveryPointDeleted = (EventHandler<RecoveryPointEventArgs>)args[0]; return null; });
            // Initialize must come after the subscription hook is set up, or the deleted handler
            // is never captured.
            _queue.Initialize();
            var agentId = Guid.NewGuid();
            // The first entry is cancelled at once, so the next request for rp1 creates a new
            // entry rather than being skipped.
            _queue.EnqueueChecksumCheck(Request("rp1", agentId)).Cancel();
            var again = _queue.EnqueueChecksumCheck(Request("rp1", agentId));

            // The fake recovery point carries only the id rp1, which is all the handler needs to
            // match entries.
            recoveryPointDeleted(null, new RecoveryPointEventArgs(new Fake<IRecoveryPoint>().Returns("get_Id", "rp1").Object));

            Assert.Equal(ChecksumCheckQueueEntryStatus.Cancelled, again.Status);
        }
    
        [Fact]
        public void OverTheQueueSizeTheOldestRequestIsCancelledAndLeavesTheQueue()
        {
            _jobSettings.BackgroundJobSettings.Add(new BackgroundJobSettings { JobType = BackgroundJobType.ChecksumCheck, MaxConcurrentJobs = 0 });
            // A queue size of one, together with a job limit of zero, makes the second waiting
            // request exceed the limit.
            _queue.WriteConfiguration(new ChecksumCheckQueueServiceConfiguration { MaxQueueSize = 1 });

            var oldest = _queue.EnqueueChecksumCheck(Request("rp1", Guid.NewGuid()));
            var newest = _queue.EnqueueChecksumCheck(Request("rp2", Guid.NewGuid()));

            // The oldest entry is the one cancelled and dropped, while the newer request keeps its
            // place.
            Assert.Equal(ChecksumCheckQueueEntryStatus.Cancelled, oldest.Status);
            Assert.Equal(ChecksumCheckQueueEntryStatus.Queued, newest.Status);
            Assert.Equal(new[] { newest }, _queue.QueueContents);
        }
    }
}
