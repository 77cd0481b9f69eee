/*
 * Keeps a bounded list of mountability check entries with the newest request at index 0, and
 * limits how many run at once. Enqueuing reuses a Pending or Running entry for the same recovery
 * point, otherwise inserts at the head; it cancels the tail entry when the count exceeds
 * MaxQueueSize and starts the entry if the running count is below the job type's
 * MaxConcurrentJobs. Entries call MountabilityQueueEntryCompleted when they end, which removes
 * them and starts the next candidate. Every access to the list is under _queueLock, while blocking
 * Cancel and job starts run outside it. Deleting a recovery point cancels its entries on the
 * thread pool.
 */
namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Contracts;
    using Contracts.Exchange.MountabilityChecks;
    using Contracts.RecoveryPoints;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;
    using Replay.Core.Contracts.BackgroundJobs;
    using System.Threading.Tasks;

    /// <summary>
    /// Queue used to process mountability checks in a controlled manner.
    /// </summary>
    public class MountabilityCheckQueueService : ConfigurableService<MountabilityCheckQueueServiceConfiguration>, IMountabilityCheckQueueService
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards _queue only for short sections; it is never held across Cancel or
        /// StartMountabilityCheck, since both can call back into this service.
        /// </summary>
        private readonly object _queueLock = new object();
        private readonly IMountabilityCheckQueueEntryFactory _entryFactory;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IBackgroundJobService _backgroundJobService;
        /// <summary>
        /// Index 0 holds the newest request and the tail holds the oldest, which is the one
        /// cancelled on overflow.
        /// </summary>
        private readonly List<IMountabilityCheckQueueEntry> _queue = new List<IMountabilityCheckQueueEntry>();
        /// <summary>
        /// The delegate is kept in a field so that Dispose can unsubscribe the very same instance;
        /// a new lambda would not match.
        /// </summary>
        private readonly EventHandler<RecoveryPointEventArgs> _recoveryPointsProviderOnRecoveryPointDeleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Service Constructor.
        /// </summary>
        public MountabilityCheckQueueService(IConfigurationService configurationService, IMountabilityCheckQueueEntryFactory entryFactory, IRecoveryPointsProvider recoveryPointsProvider,
                                                IBackgroundJobService backgroundJobService)
            : base(configurationService, "MountabilityCheckQueue", true)
        {
            // Construct the dependencies
            _entryFactory = entryFactory;
            _recoveryPointsProvider = recoveryPointsProvider;
            _backgroundJobService = backgroundJobService;

            // Assign the event handler for Recovery Point Deletion
            _recoveryPointsProviderOnRecoveryPointDeleted = (sender, args) => OnRecoveryPointDeleted(args);
            _recoveryPointsProvider.RecoveryPointDeleted += _recoveryPointsProviderOnRecoveryPointDeleted;
        }
        #endregion

        #region API Methods

        /// <summary>
        /// Gets the contents of the queue.
        /// </summary>
        public ICollection<IMountabilityCheckQueueEntry> QueueContents
        {
            get
            {
                lock (_queueLock)
                {
                    // Returns a copy so that callers can enumerate while entries are added or
                    // removed; the entries themselves are the live shared objects.
                    return new List<IMountabilityCheckQueueEntry>(_queue);
                }
            }
        }

        /// <summary>
        /// Enqueue a Mountability Check to verify that a checksum check won't end up in EsentCorruptDataException.
        /// </summary>
        public IMountabilityCheckQueueEntry EnqueueMountabilityCheck(MountabilityCheckJobRequest mountabilityCheckJobRequest)
        {
            var queueEntry = default(IMountabilityCheckQueueEntry);
            var entryToCancel = default(IMountabilityCheckQueueEntry);
            var totalRunning = 0;
            lock (_queueLock)
            {
                var isAlreadyInQueue = false;
                // Only Pending or Running entries count as duplicates, so finished entries for the
                // same recovery point still in the list do not block a new one.
                foreach (var x in _queue)
                {
                    if ((x.Status == MountabilityCheckQueueEntryStatus.Pending || x.Status == MountabilityCheckQueueEntryStatus.Running) &&
                        x.RecoveryPointId == mountabilityCheckJobRequest.RecoveryPointId)
                    {
                        isAlreadyInQueue = true;
                        queueEntry = x;
                        _logger.Debug("Mountability request already in queue");
                        break;
                    }
                }
                if (!isAlreadyInQueue)
                {
                    queueEntry = _entryFactory.Create(mountabilityCheckJobRequest, this);
                    // Inserting at the head makes the newest request the first candidate when
                    // MountabilityQueueEntryCompleted picks the next entry to start.
                    _queue.Insert(0, queueEntry);
                }
                // the queue could have grown past the configured maximum, if so cancel the last entry
                if (_queue.Count > this.CurrentConfiguration.MaxQueueSize)
                {
                    // Example: with MaxQueueSize 3 and three entries, a new insert makes four and
                    // the oldest entry is cancelled; only one entry is chosen per call. With
                    // MaxQueueSize 0 the new entry is itself the tail, so it is cancelled before
                    // it ever starts.
                    entryToCancel = _queue[_queue.Count - 1];
                }
            }
            // Cancelling an entry that has no job calls MountabilityQueueEntryCompleted, which
            // takes the lock itself and may start another entry.
            if (entryToCancel != null)
            {
                // cancel is blocking, so it's outside of the lock
                entryToCancel.Cancel();
            }
            lock (_queueLock)
            {
                // Counted after the cancellation, so an entry stopped by overflow no longer uses
                // up a running slot.
                totalRunning = _queue.Count(x => x.Status == MountabilityCheckQueueEntryStatus.Running);
                _logger.Info("Mountability queue contains running entries: {0}, total entries:{1}", totalRunning, _queue.Count);
            }

            try
            {
                // A missing setting means no concurrency limit. If there is more than one setting
                // for this job type, SingleOrDefault throws, and the catch below removes the entry
                // and rethrows.
                var jobConfig = _backgroundJobService.ReadConfiguration().BackgroundJobSettings.SingleOrDefault(x => x.JobType == BackgroundJobType.MountabilityCheck);
                // A reused Running entry, or one already cancelled by overflow, is returned
                // without starting. Example: with MaxConcurrentJobs 2 and two running, the entry
                // stays Pending until a completion starts it.
                if (queueEntry.Status == MountabilityCheckQueueEntryStatus.Pending && (jobConfig == null || totalRunning < jobConfig.MaxConcurrentJobs))
                    queueEntry.StartMountabilityCheck();
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Exception caught while trying to start a job");
                lock (_queueLock)
                {
                    // Removal is by reference and also drops a reused existing entry, so a later
                    // request for the same recovery point creates a fresh one.
                    _queue.Remove(queueEntry);
                }
                throw;
            }

            return queueEntry;
        }

        /// <summary>
        /// Called by entries when they reach an end state, either from job continuation threads or
        /// from Cancel on an entry that never started.
        /// </summary>
        public void MountabilityQueueEntryCompleted(IMountabilityCheckQueueEntry completedEntry)
        {
            using (NDLC.Push("Job Id", completedEntry.MountabilityCheckJob == null ? string.Empty : completedEntry.MountabilityCheckJob.IdLogString))
            {
                // Failed becomes Cancelled here; the entry's LastError still records the
                // exception.
                if (completedEntry.Status == MountabilityCheckQueueEntryStatus.Failed)
                {
                    _logger.Debug("Mountability check failed, cancelling");
                    completedEntry.Status = MountabilityCheckQueueEntryStatus.Cancelled;
                }

                lock (_queueLock)
                {
                    _logger.Debug("Mountability check {1}, removing request for recovery point ID {0} from queue", completedEntry.RecoveryPointId,
                                    completedEntry.Status == MountabilityCheckQueueEntryStatus.Cancelled ? "canceled" : "completed");
                    // Removal by reference does nothing if the entry has already been removed, for
                    // example by the failure path in EnqueueMountabilityCheck.
                    _queue.Remove(completedEntry);
                }

                var nextMountabilityCheckInQueue = default(IMountabilityCheckQueueEntry);
                lock (_queueLock)
                {
                    // Re-reads the job settings on every completion, so a change to
                    // MaxConcurrentJobs applies to the next start.
                    var jobConfig = _backgroundJobService.ReadConfiguration().BackgroundJobSettings.SingleOrDefault(x => x.JobType == BackgroundJobType.MountabilityCheck);
                    if (jobConfig == null || _queue.Count(x => x.Status == MountabilityCheckQueueEntryStatus.Running) < jobConfig.MaxConcurrentJobs)
                    {
                        // Queue contains the latest RPId at the head index. Create a new list with items that are not completed.
                        var pendingJobs = _queue.FindAll(x => x.Status != MountabilityCheckQueueEntryStatus.Completed);

                        // Remove all the requests that are already running.
                        pendingJobs.RemoveAll(x => x.Status == MountabilityCheckQueueEntryStatus.Running && _queue.Any(y => y.RecoveryPointId == x.RecoveryPointId));

                        // Since every candidate comes from _queue, the Any test holds for each
                        // one, so all Running entries are dropped and the entry nearest the head,
                        // meaning the newest, is chosen.
                        nextMountabilityCheckInQueue = pendingJobs.FirstOrDefault();
                    }
                }

                if (nextMountabilityCheckInQueue != null)
                {
                    _logger.Debug("Starting next mountability check for recovery point ID {0}", nextMountabilityCheckInQueue.RecoveryPointId);
                    // Started outside the lock, because the start pushes a job to the background
                    // job service.
                    nextMountabilityCheckInQueue.StartMountabilityCheck();
                }
            }
        }

        /// <summary>
        /// Ids are fresh Guids, so at most one entry matches.
        /// </summary>
        public IMountabilityCheckQueueEntry FindEntry(Guid entryId)
        {
            lock (_queueLock)
            {
                return _queue.SingleOrDefault(x => x.Id == entryId);
            }
        }

        /// <summary>
        /// SingleOrDefault throws if the list holds more than one entry for this recovery point,
        /// which can happen because Enqueue adds a new entry when the existing ones are neither
        /// Pending nor Running.
        /// </summary>
        public IMountabilityCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId)
        {
            lock (_queueLock)
            {
                return _queue.SingleOrDefault(x => x.RecoveryPointId == recoveryPointId);
            }
        }

        #endregion

        #region Overwrittens

        /// <summary>
        /// Apply the configuration.
        /// </summary>
        /// <param name="oldConfiguration">The configuration before it is changed.</param>
        /// <param name="newConfiguration">The new configuration to use.</param>
        protected override void ApplyConfiguration(MountabilityCheckQueueServiceConfiguration oldConfiguration, MountabilityCheckQueueServiceConfiguration newConfiguration)
        {
            // The sizes are only logged, and a null configuration reads as 0.
            // EnqueueMountabilityCheck reads MaxQueueSize from CurrentConfiguration on each call,
            // so a new size takes effect on the next enqueue.
            uint maxQueueSizeOld = oldConfiguration == null ? 0 : oldConfiguration.MaxQueueSize;
            uint maxQueueSizeNew = newConfiguration == null ? 0 : newConfiguration.MaxQueueSize;

            _logger.Info("Mountability Configuration changed. Old max queue size: {0}, new max queue size: {1}", maxQueueSizeOld, maxQueueSizeNew);
        }

        /// <summary>
        /// Called when a recovery point is being removed
        /// </summary>
        private void OnRecoveryPointDeleted(RecoveryPointEventArgs args)
        {
            List<IMountabilityCheckQueueEntry> mountabilityEntries;
            lock (_queueLock)
            {
                // Takes a snapshot under the lock and cancels outside it, because Cancel blocks
                // and can re-enter the lock through MountabilityQueueEntryCompleted.
                mountabilityEntries = _queue.Where(x => x.RecoveryPointId == args.RecoveryPoint.Id).ToList();
            }

            foreach (var mountabilityEntry in mountabilityEntries)
            {
                // Each cancel runs on the thread pool so that the deleting code is not blocked.
                // The continuation runs only for faulted tasks, since it excludes both
                // ran-to-completion and canceled, and it logs their exception as a warning.
                Task.Factory.StartNew(() => mountabilityEntry.Cancel())
                    .ContinueWith(t => _logger.WarnException(t.Exception, "Cancellation of mountability check queue entry failed"),
                                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        /// <summary>
        /// Called when the service disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribes with the stored delegate so that a disposed service no longer
                // reacts to recovery point deletions.
                _recoveryPointsProvider.RecoveryPointDeleted -= _recoveryPointsProviderOnRecoveryPointDeleted;
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
