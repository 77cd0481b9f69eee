/*
 * Keeps an in-memory queue of checksum check requests, allowing one active entry per recovery
 * point, and starts them as capacity allows. EnqueueChecksumCheck updates or reports a matching
 * active entry, or inserts a new one at the front and cancels the oldest when the configured
 * maximum size is exceeded. ProcessQueue starts at most one queued entry per call, within the
 * configured concurrency limit and never for an agent already being checked. It runs after every
 * enqueue and completion. List access goes through _queueLock, while Cancel and StartChecksumCheck
 * are called outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
	public class ChecksumCheckQueueService : ConfigurableService<ChecksumCheckQueueServiceConfiguration>, IChecksumCheckQueueService
	{
		/// <summary>
		/// Newest entries sit at index 0, since EnqueueChecksumCheck inserts at the front.
		/// </summary>
		private readonly List<IChecksumCheckQueueEntry> _queue;
		private readonly IEventGenerator _eventGenerator; 
		private readonly object _queueLock = new object();
		readonly IChecksumCheckQueueEntryFactory _entryFactory;
		readonly IRecoveryPointsProvider _recoveryPointsProvider;
		readonly IBackgroundJobService _backgroundJobService;
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public ChecksumCheckQueueService(IConfigurationService configurationService, IChecksumCheckQueueEntryFactory entryFactory, IRecoveryPointsProvider recoveryPointsProvider, IBackgroundJobService backgroundJobService, IEventGenerator eventGenerator) :
			base(configurationService, "ChecksumCheckQueue", true)
		{
			_queue = new List<IChecksumCheckQueueEntry>();
			_entryFactory = entryFactory;
		    _recoveryPointsProvider = recoveryPointsProvider;
			_backgroundJobService = backgroundJobService;
		    _eventGenerator = eventGenerator;
		}
	    
        public ICollection<IChecksumCheckQueueEntry> QueueContents
		{
			// Returns a copy taken under the lock, so callers can enumerate it while the queue
			// changes.
			get { lock (_queueLock) return new List<IChecksumCheckQueueEntry>(_queue); }
		}

		public IChecksumCheckQueueEntry EnqueueChecksumCheck(ChecksumCheckJobRequest checksumCheckJobRequest)
		{
		    IChecksumCheckQueueEntry result;
            IChecksumCheckQueueEntry entry;
            IChecksumCheckQueueEntry entryToCancel = null;
            Lazy<ChecksumCheckEventDetailsInfo> lazyEventDetail;

            lock (_queueLock)
			{
				// Only Queued or Processing entries match; SingleOrDefault throws if two such
				// entries exist for the same recovery point.
				entry = _queue.SingleOrDefault(x => x.RecoveryPointId == checksumCheckJobRequest.RecoveryPointId
                    && (x.Status == ChecksumCheckQueueEntryStatus.Queued || x.Status == ChecksumCheckQueueEntryStatus.Processing));

			    // Lazy so the recovery point lookup runs only when one of the two events below is
			    // raised; a new entry raises no event.
			    lazyEventDetail = new Lazy<ChecksumCheckEventDetailsInfo>(() => 
			        new ChecksumCheckEventDetailsInfo(
			            _recoveryPointsProvider.GetRecoveryPoint(checksumCheckJobRequest.RecoveryPointId, false)
			                .DisplayName) { AgentIds = checksumCheckJobRequest.AgentIds, JobId = checksumCheckJobRequest.JobId });
                
			    if (entry != null)
				{
					if (entry.Status == ChecksumCheckQueueEntryStatus.Queued)
					{
						// A still-queued entry takes the newer request in place and keeps its
						// queue position.
						entry.UpdateRequest(checksumCheckJobRequest); 
                        _logger.Debug("Checksum check request was updated");
                        _eventGenerator.GenerateEvent<ChecksumCheckRequestUpdatedForAgentEvent, ChecksumCheckEventDetailsInfo>(lazyEventDetail.Value);
					}
					else
					{
                        _logger.Debug("Checksum check for such recovery point is already running");
                        _eventGenerator.GenerateEvent<ChecksumCheckSkippedForAgentEvent, ChecksumCheckEventDetailsInfo>(lazyEventDetail.Value);
                    }
                   
                    // In both cases the caller gets the existing entry back, not a new one.
                    result = entry;
				}
				else
				{
					entry = _entryFactory.Create(checksumCheckJobRequest);
					// Completion is what removes an entry from the list and advances the queue,
					// through OnEntryCompleted.
					entry.Completed += OnEntryCompleted;
					_queue.Insert(0, entry);

					// The size check runs after insertion, so with MaxQueueSize 3 a fourth entry
					// marks the oldest, at the end of the list, for cancellation; it is not
					// removed here.
					if (_queue.Count > CurrentConfiguration.MaxQueueSize)
					{
						// Cancelled after the lock is released, because Cancel may wait for the
						// job, whose completion handler takes the lock.
						entryToCancel = _queue[_queue.Count - 1];
					}
                    result = entry;
                }
			}

			if (entryToCancel != null)
			{
				entryToCancel.Cancel();
			}

			// Runs even when nothing was added, so an updated or skipped request still gives the
			// queue a chance to advance.
			ProcessQueue();
			return result;
		}

		public IChecksumCheckQueueEntry FindEntry(Guid entryId)
		{
			lock (_queueLock)
                return _queue.SingleOrDefault(x => x.Id == entryId);
		}

		public IChecksumCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId)
		{
			// Matches entries of any status, not only active ones.
			lock (_queueLock)
                return _queue.SingleOrDefault(x => x.RecoveryPointId == recoveryPointId);

        }

	    public override void Initialize()
	    {
	        base.Initialize();

            // Subscribed here and removed again in Dispose.
            _recoveryPointsProvider.RecoveryPointDeleted += OnRecoveryPointDeleted;
	    }

		protected void OnEntryCompleted(object sender, EventArgs eventArgs)
		{
			var entry = (IChecksumCheckQueueEntry) sender;

			// Unsubscribed first so the entry is handled only once even if Completed is raised
			// again.
			entry.Completed -= OnEntryCompleted;

			lock (_queueLock)
			{
				_logger.Debug("Checksum check completed with status '{0}', removing request for recovery point ID {1} from queue", entry.Status.ToString(), entry.RecoveryPointId);
				_queue.Remove(entry);
			}

			// A completion frees a running slot and possibly an agent, so the next eligible entry
			// may start.
			ProcessQueue();
		}

		protected void ProcessQueue()
		{
			IChecksumCheckQueueEntry entryToProcess = null;

			lock (_queueLock)
			{
				var runningEntriesCount = _queue.Count(x => x.Status == ChecksumCheckQueueEntryStatus.Processing);
				_logger.Info("Checksum check queue contains running entries: {0}, total entries:{1}", runningEntriesCount, _queue.Count);

                // Without a ChecksumCheck settings entry there is no concurrency limit; with
                // MaxConcurrentJobs 2 and two Processing entries, nothing starts.
                var checksumCheckSettings = _backgroundJobService.ReadConfiguration().BackgroundJobSettings.SingleOrDefault(x=>x.JobType == BackgroundJobType.ChecksumCheck);
			    if (checksumCheckSettings == null || runningEntriesCount < checksumCheckSettings.MaxConcurrentJobs)
				{
                    var agentsBeingChecked = _queue.Where(entry => entry.Status == ChecksumCheckQueueEntryStatus.Processing).Select(entry => entry.AgentId);

                    // Because the list is newest-first, the most recently queued entry whose agent
                    // has no running check is chosen.
                    entryToProcess = _queue.FirstOrDefault(entry => entry.Status == ChecksumCheckQueueEntryStatus.Queued && !agentsBeingChecked.Contains(entry.AgentId));
				}
			}

			if (entryToProcess != null)
			{
				_logger.Debug("Starting next checksum check for recovery point ID {0}", entryToProcess.RecoveryPointId);
				// Started after the lock is released, as with the cancellations in this class.
				entryToProcess.StartChecksumCheck();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
                _recoveryPointsProvider.RecoveryPointDeleted -= OnRecoveryPointDeleted;
			}

			base.Dispose(disposing);
		}

		protected override void ApplyConfiguration(ChecksumCheckQueueServiceConfiguration oldConfiguration, ChecksumCheckQueueServiceConfiguration newConfiguration)
		{
			// Only logs the change; a missing configuration is reported as size 0.
			var oldMaxQueueSize = oldConfiguration == null ? 0 : oldConfiguration.MaxQueueSize;
			var newMaxQueueSize = newConfiguration == null ? 0 : newConfiguration.MaxQueueSize;

			_logger.Info("Checksum Check Configuration changed. Old max queue size: {0}, new max queue size: {1}", oldMaxQueueSize, newMaxQueueSize);
		}

        private void OnRecoveryPointDeleted(object sender, RecoveryPointEventArgs recoveryPointEventArgs)
        {
            List<IChecksumCheckQueueEntry> entries;

            lock (_queueLock)
            {
                // Entries are collected under the lock and cancelled after it is released, for the
                // same reason as the cancellation in EnqueueChecksumCheck.
                entries = _queue.Where(x => x.RecoveryPointId == recoveryPointEventArgs.RecoveryPoint.Id).ToList();
            }

            foreach (var entry in entries)
            {
                entry.Cancel();
            }
        }
	}
}
