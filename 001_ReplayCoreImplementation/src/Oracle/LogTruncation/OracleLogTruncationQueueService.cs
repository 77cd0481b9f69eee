/*
 * Keeps a bounded, per-agent queue of Oracle log truncation requests and starts them within a
 * concurrency limit. EnqueueOracleLogTruncation does one of three things. It updates an agent's
 * waiting entry, or it leaves a running one untouched and raises a skipped event, or it inserts a
 * new entry at the front and cancels the tail entry once the queue grows past MaxQueueSize. Each
 * new entry's Completed event removes it from the list and calls ProcessQueue, which starts the
 * next waiting entry, so the queue drains one completion at a time. Every read or change of the
 * list happens under _queueLock, while Cancel and StartOracleLogTruncation are called after the
 * lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Oracle.LogTruncation
{
    public class OracleLogTruncationQueueService : ConfigurableService<OracleLogTruncationQueueServiceConfiguration>, IOracleLogTruncationQueueService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IOracleLogTruncationQueueEntryFactory _entryFactory;
        private readonly IBackgroundJobService _backgroundJobService;
        /// <summary>
        /// New entries go in at index 0, so the head holds the newest request and the tail the
        /// oldest.
        /// </summary>
        private readonly List<IOracleLogTruncationQueueEntry> _queue;
        /// <summary>
        /// Guards every access to _queue, including the copies handed out to callers.
        /// </summary>
        private readonly object _queueLock = new object();
        private readonly IEventGenerator _eventGenerator;

        public OracleLogTruncationQueueService(IConfigurationService configurationService,
                                               IOracleLogTruncationQueueEntryFactory entryFactory,
                                               IBackgroundJobService backgroundJobService,
                                               IEventGenerator eventGenerator)
            : base(configurationService, "OracleLogTruncationQueue", true)
        {
            _queue = new List<IOracleLogTruncationQueueEntry>();
            _entryFactory = entryFactory;
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while entries are added
        /// or removed.
        /// </summary>
        public ICollection<IOracleLogTruncationQueueEntry> QueueContents
        {
            get
            {
                lock (_queueLock)
                {
                    return new List<IOracleLogTruncationQueueEntry>(_queue);
                }
            }
        }

        public IOracleLogTruncationQueueEntry EnqueueOracleLogTruncation(OracleLogTruncationJobRequest oracleLogTruncationJobRequest)
        {
            IOracleLogTruncationQueueEntry truncationEntry;
            IOracleLogTruncationQueueEntry oldest = null;
            lock (_queueLock)
            {
                // At most one waiting or running entry exists per agent, because a new entry is
                // created only when none matches; SingleOrDefault would throw if two did.
                var existingJob = _queue.SingleOrDefault(entry => entry.AgentId == oracleLogTruncationJobRequest.AgentIds.Single() &&
                                                                  (entry.Status == OracleLogTruncationQueueEntryStatus.Waiting ||
                                                                   entry.Status == OracleLogTruncationQueueEntryStatus.Running));
                // Lazy defers building the event details until one of the two events below
                // actually needs them.
                var eventDetailsInfo = new Lazy<OracleLogTruncationEventDetailsInfo>(() => new OracleLogTruncationEventDetailsInfo(oracleLogTruncationJobRequest.AgentIds.Single().ToString())
                {
                    AgentId = oracleLogTruncationJobRequest.AgentIds.Single().ToString()
                });

                if (existingJob != null)
                {
                    // A waiting entry takes the newer request in place and keeps its queue
                    // position and identity; a running entry is returned as is, and the new
                    // request is dropped.
                    if (existingJob.Status == OracleLogTruncationQueueEntryStatus.Waiting)
                    {
                        existingJob.UpdateRequest(oracleLogTruncationJobRequest);
                        _logger.Debug("Oracle log truncation request was updated");
                        _eventGenerator.GenerateEvent<OracleLogTruncationRequestUpdatedForAgentEvent, OracleLogTruncationEventDetailsInfo>(eventDetailsInfo.Value);
                    }
                    else
                    {
                        _logger.Debug("Oracle log truncation for such agent is already running");
                        _eventGenerator.GenerateEvent<OracleLogTruncationSkippedForAgentEvent, OracleLogTruncationEventDetailsInfo>(eventDetailsInfo.Value);
                    }

                    truncationEntry = existingJob;
                }
                else
                {
                    truncationEntry = _entryFactory.Create(oracleLogTruncationJobRequest);
                    // Subscribing to Completed lets the entry remove itself from the list and
                    // trigger the next start when it finishes.
                    truncationEntry.Completed += OnEntryCompleted;
                    _queue.Insert(0, truncationEntry);

                    // MaxQueueSize is read from the current configuration on each enqueue. For
                    // example, with a limit of 3, a fourth entry makes the count 4, and the tail
                    // entry at index 3 is picked for cancellation.
                    if (_queue.Count > CurrentConfiguration.MaxQueueSize)
                    {
                        // Cancelled after the lock is released, because Cancel may wait for the
                        // job, whose completion handler takes the lock.
                        oldest = _queue[_queue.Count - 1];
                    }
                }
            }

            if (oldest != null)
            {
                oldest.Cancel();
            }

            // Runs even when the request only updated or matched an existing entry, so a free slot
            // is filled without waiting for another completion.
            ProcessQueue();

            return truncationEntry;
        }

        public IOracleLogTruncationQueueEntry FindEntry(Guid entryId)
        {
            lock (_queueLock)
            {
                return _queue.SingleOrDefault(x => x.Id == entryId);
            }
        }

        /// <summary>
        /// Compares against the GUID's default string form, so agentId must be given in that format
        /// to match.
        /// </summary>
        public IOracleLogTruncationQueueEntry FindEntryByAgentId(string agentId)
        {
            lock (_queueLock)
            {
                return _queue.SingleOrDefault(x => x.AgentId.ToString() == agentId);
            }
        }

        /// <summary>
        /// Cancels from a snapshot outside the lock; entries leave the list through their own
        /// Completed handlers rather than here.
        /// </summary>
        public void CancelAll()
        {
            _logger.Debug("Cancelling all Oracle log truncations");
            var queueSnapshot = new List<IOracleLogTruncationQueueEntry>();

            lock (_queueLock)
            {
                queueSnapshot.AddRange(_queue);
            }

            foreach (var entry in queueSnapshot)
            {
                entry.Cancel();
            }
        }

        /// <summary>
        /// Unsubscribes first so the service stops listening to a finished entry, then removes the
        /// entry and tries to start the next one.
        /// </summary>
        protected void OnEntryCompleted(object sender, EventArgs eventArgs)
        {
            var completedEntry = (IOracleLogTruncationQueueEntry)sender;

            completedEntry.Completed -= OnEntryCompleted;

            lock (_queueLock)
            {
                _logger.Debug("Oracle log truncation completed with status '{0}', removing request for agent ID {1} from queue", completedEntry.Status.ToString(), completedEntry.AgentId);
                _queue.Remove(completedEntry);
            }

            ProcessQueue();
        }

        /// <summary>
        /// Starts at most one entry per call: the waiting entry nearest the head, which is the most
        /// recently inserted, whose agent has no running entry. Nothing starts while the running
        /// entries are at MaxConcurrentJobs, and there is no limit when no settings exist for this
        /// job type. For example, with a limit of 2 and two running entries, nothing starts until
        /// one of them completes.
        /// </summary>
        protected void ProcessQueue()
        {
            IOracleLogTruncationQueueEntry nextEntry = null;

            lock (_queueLock)
            {
                var runningJobsCount = _queue.Count(x => x.Status == OracleLogTruncationQueueEntryStatus.Running);

                _logger.Info("Oracle log truncation queue contains running entries: {0}, total entries:{1}", runningJobsCount, _queue.Count);

                var logTruncationJobSettings = _backgroundJobService.ReadConfiguration().BackgroundJobSettings.SingleOrDefault(x => x.JobType == BackgroundJobType.OracleLogTruncation);

                if (logTruncationJobSettings == null || (runningJobsCount < logTruncationJobSettings.MaxConcurrentJobs))
                {
                    // This query is deferred; it is evaluated inside the lock when FirstOrDefault
                    // below runs.
                    var agentsBeingChecked = _queue.Where(entry => entry.Status == OracleLogTruncationQueueEntryStatus.Running).Select(entry => entry.AgentId);

                    nextEntry = _queue.FirstOrDefault(entry => entry.Status == OracleLogTruncationQueueEntryStatus.Waiting && !agentsBeingChecked.Contains(entry.AgentId));
                }
            }

            if (nextEntry != null)
            {
                _logger.Debug("Starting next Oracle log truncation for agent ID {0}", nextEntry.AgentId);

                nextEntry.StartOracleLogTruncation();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only logs the change; a new MaxQueueSize still takes effect because enqueueing reads
        /// CurrentConfiguration each time. A null configuration is logged as size 0.
        /// </summary>
        protected override void ApplyConfiguration(OracleLogTruncationQueueServiceConfiguration oldConfiguration, OracleLogTruncationQueueServiceConfiguration newConfiguration)
        {
            var oldMaxQueueSize = oldConfiguration?.MaxQueueSize ?? 0;
            var newMaxQueueSize = newConfiguration?.MaxQueueSize ?? 0;
            _logger.Info("Oracle log truncation Configuration changed. Old max queue size: {0}, new max queue size: {1}", oldMaxQueueSize, newMaxQueueSize);
        }
    }
}
