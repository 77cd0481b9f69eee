/*
 * Keeps a bounded, lock-protected list of Oracle integrity check entries and starts them through
 * the background job service. Enqueuing reuses the active entry for a recovery point or inserts a
 * new one at the front, cancelling the oldest once the list exceeds MaxQueueSize. ProcessQueue
 * starts at most one Enqueued entry per call, within the job concurrency limit and never two
 * checks on one agent. Each entry's Completed event removes it and calls ProcessQueue again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Oracle.IntegrityCheck.ExtensionMethods;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
	public class OracleIntegrityCheckQueueService : ConfigurableService<OracleIntegrityCheckQueueServiceConfiguration>, IOracleIntegrityCheckQueueService
	{

		public OracleIntegrityCheckQueueService(
			IConfigurationService configurationService,
			IOracleIntegrityCheckQueueEntryFactory entryFactory,
			IRecoveryPointsProvider recoveryPointsProvider,
			IBackgroundJobService backgroundJobService,
			IEventGenerator eventGenerator)
			: base(configurationService, "OracleIntegrityCheckQueue", true)
		{
			_queue = new List<IOracleIntegrityCheckQueueEntry>();
			_entryFactory = entryFactory;
			_recoveryPointsProvider = recoveryPointsProvider;
			_backgroundJobService = backgroundJobService;
			_eventGenerator = eventGenerator;
		}

		public ICollection<IOracleIntegrityCheckQueueEntry> QueueContents
		{
			get
			{
				// A copy taken under the lock, so callers can enumerate it while other threads
				// change the queue.
				lock (_queueLock)
					return new List<IOracleIntegrityCheckQueueEntry>(_queue);
			}
		}

		public IOracleIntegrityCheckQueueEntry EnqueueOracleIntegrityCheck(OracleIntegrityCheckJobRequest oracleIntegrityCheckJobRequest)
		{
			IOracleIntegrityCheckQueueEntry newEntry;
			IOracleIntegrityCheckQueueEntry lastEnqueued;
			IOracleIntegrityCheckQueueEntry entryToCancel = null;
			Lazy<OracleIntegrityCheckEventDetailsInfo> eventDetailsInfo;

			lock (_queueLock)
			{
				// Relies on at most one Enqueued or Running entry per recovery point, which this
				// method keeps by reusing that entry; two matches would throw.
				lastEnqueued = _queue.SingleOrDefault(entry => entry.RecoveryPointId == oracleIntegrityCheckJobRequest.RecoveryPointId && (
					entry.Status == OracleIntegrityCheckQueueEntryStatus.Enqueued || entry.Status == OracleIntegrityCheckQueueEntryStatus.Running));

				// Lazy defers the recovery point lookup until an event is generated, so the
				// new-entry branch never calls GetRecoveryPoint.
				eventDetailsInfo = new Lazy<OracleIntegrityCheckEventDetailsInfo>(() =>
					new OracleIntegrityCheckEventDetailsInfo(_recoveryPointsProvider.GetRecoveryPoint(oracleIntegrityCheckJobRequest.RecoveryPointId, false).DisplayName)
					{
						AgentIds = oracleIntegrityCheckJobRequest.AgentIds,
						JobId = oracleIntegrityCheckJobRequest.JobId
					});

				if (lastEnqueued != null)
				{
					// An Enqueued entry takes the newer request; a Running one keeps its request
					// and the new one is dropped. Either way the caller gets the existing entry.
					if (lastEnqueued.Status == OracleIntegrityCheckQueueEntryStatus.Enqueued)
					{
						lastEnqueued.UpdateRequest(oracleIntegrityCheckJobRequest);
						_logger.Debug("Oracle integrity check request was updated");

						_eventGenerator.GenerateEvent<OracleIntegrityCheckRequestUpdatedForAgentEvent, OracleIntegrityCheckEventDetailsInfo>(eventDetailsInfo.Value);
					}
					else
					{
						_logger.Debug("Oracle integrity check for such recovery point is already running");
						_eventGenerator.GenerateEvent<OracleIntegrityCheckSkippedForAgentEvent, OracleIntegrityCheckEventDetailsInfo>(eventDetailsInfo.Value);
					}

					newEntry = lastEnqueued;
				}
				else
				{
					newEntry = _entryFactory.Create(oracleIntegrityCheckJobRequest);
					newEntry.Completed += OnEntryCompleted;

					// Index 0 keeps the newest entry first and the oldest last. With MaxQueueSize
					// 3 and three entries, the insert makes four and the entry at index 3 is
					// cancelled, whatever its status.
					_queue.Insert(0, newEntry);

					if (_queue.Count > CurrentConfiguration.MaxQueueSize)
					{
						// Cancelled after the lock is released, because Cancel may wait for the
						// job, whose completion handler takes the lock.
						entryToCancel = _queue[_queue.Count - 1];
					}
				}
			}

			if (entryToCancel != null)
				entryToCancel.Cancel();

			ProcessQueue();
			return newEntry;
		}

		public IOracleIntegrityCheckQueueEntry FindEntry(Guid entryId)
		{
			lock (_queueLock)
				return _queue.SingleOrDefault(x => x.Id == entryId);
		}

		public IOracleIntegrityCheckQueueEntry FindEntryByRecoveryPoint(string recoveryPointId)
		{
			lock (_queueLock)
			{
				// Matches entries in any status; SingleOrDefault throws if two entries share this
				// recovery point ID.
				return _queue.SingleOrDefault(x => x.RecoveryPointId == recoveryPointId);
			}
		}

		public override void Initialize()
		{
			base.Initialize();
			_recoveryPointsProvider.RecoveryPointDeleted += OnRecoveryPointDeleted;
		}

		protected void OnEntryCompleted(object sender, EventArgs eventArgs)
		{
			IOracleIntegrityCheckQueueEntry entry = (IOracleIntegrityCheckQueueEntry)sender;
			// Unsubscribing first means later Completed raises from the same entry no longer reach
			// this handler.
			entry.Completed -= OnEntryCompleted;

			lock (_queueLock)
			{
				_logger.Debug("Oracle integrity check completed with status '{0}', removing request for recovery point ID {1} from queue", entry.Status.ToString(), entry.RecoveryPointId);

				_queue.Remove(entry);
			}

			// Outside the lock; the freed slot may let another Enqueued entry start.
			ProcessQueue();
		}

		protected void ProcessQueue()
		{
			IOracleIntegrityCheckQueueEntry nextOracleIntegrityCheckToStart = null;

			lock (_queueLock)
			{
				int runningEntries = _queue.Count(x => x.Status == OracleIntegrityCheckQueueEntryStatus.Running);
				_logger.Info("Oracle integrity check queue contains running entries: {0}, total entries:{1}", runningEntries, _queue.Count);

				var oracleIntegrityCheckBackgroundJobSettings = _backgroundJobService.ReadConfiguration()
					.BackgroundJobSettings.SingleOrDefault(x => x.JobType == BackgroundJobType.OracleIntegrityCheckJob);

				// No settings entry for this job type means no concurrency limit. With
				// MaxConcurrentJobs 2 and one entry running, an entry may start; with two running,
				// none does.
				if (oracleIntegrityCheckBackgroundJobSettings == null || runningEntries < oracleIntegrityCheckBackgroundJobSettings.MaxConcurrentJobs)
				{
					var agentsBeingChecked = _queue.Where(entry => entry.Status == OracleIntegrityCheckQueueEntryStatus.Running)
						.Select(entry => entry.AgentId);

					// New entries sit at the front, so the newest Enqueued entry whose agent has
					// no running check is picked. agentsBeingChecked is a deferred query,
					// re-evaluated per candidate inside the lock.
					nextOracleIntegrityCheckToStart = _queue.FirstOrDefault(entry => entry.Status == OracleIntegrityCheckQueueEntryStatus.Enqueued && !agentsBeingChecked.Contains(entry.AgentId));
				}
			}

			if (nextOracleIntegrityCheckToStart != null)
			{
				_logger.Debug("Starting next Oracle integrity check for recovery point ID {0}", nextOracleIntegrityCheckToStart.RecoveryPointId);
				// Outside the lock because a failed push raises Completed synchronously, and
				// OnEntryCompleted then takes the lock.
				nextOracleIntegrityCheckToStart.StartOracleIntegrityCheck();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_recoveryPointsProvider.RecoveryPointDeleted -= OnRecoveryPointDeleted;

			base.Dispose(disposing);
		}

		protected override void ApplyConfiguration(OracleIntegrityCheckQueueServiceConfiguration oldConfiguration, OracleIntegrityCheckQueueServiceConfiguration newConfiguration)
		{
			// Only logs the sizes, treating a null configuration as 0; enqueuing reads the limit
			// from CurrentConfiguration itself.
			uint oldMaxQueueSize = oldConfiguration == null ? 0 : oldConfiguration.MaxQueueSize;
			uint newMaxQueueSize = newConfiguration == null ? 0 : newConfiguration.MaxQueueSize;

			_logger.Info("Oracle integrity check Configuration changed. Old max queue size: {0}, new max queue size: {1}", oldMaxQueueSize, newMaxQueueSize);
		}

		private void OnRecoveryPointDeleted(object sender, RecoveryPointEventArgs recoveryPointEventArgs)
		{
			List<IOracleIntegrityCheckQueueEntry> queueEntries;
			lock (_queueLock)
			{
				// Copied under the lock and cancelled after it is released, for the same reason as
				// the overflow cancellation when enqueuing.
				queueEntries = _queue.Where(x => x.RecoveryPointId == recoveryPointEventArgs.RecoveryPoint.Id).ToList();
			}
			foreach (var queueEntry in queueEntries)
			{
				queueEntry.Cancel();
			}
		}

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IOracleIntegrityCheckQueueEntryFactory _entryFactory;
		private readonly IRecoveryPointsProvider _recoveryPointsProvider;
		private readonly IBackgroundJobService _backgroundJobService;

		private readonly object _queueLock = new object();
		/// <summary>
		/// Guarded by _queueLock, newest first; entries leave only through OnEntryCompleted.
		/// </summary>
		private readonly List<IOracleIntegrityCheckQueueEntry> _queue;
		private readonly IEventGenerator _eventGenerator;
	}
}
