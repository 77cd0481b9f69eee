/*
 * Queues transfer requests and starts them as background transfer jobs, holding pending entries in
 * priority order and started entries in a running list, both guarded by one recursive
 * reader-writer lock. Enqueueing either hands a matching existing entry to the promoter or creates
 * a new entry, subscribes to its events, inserts it and tries to start the next one. Starting
 * takes the first unblocked pending entry while active transfer jobs are under the configured
 * limit, then runs a chain of checks that cancel, fail or hold the entry before moving on to the
 * next. An entry's Ended event removes it from the lists and, if it was running, frees a slot for
 * another start.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.Exchange;
using Replay.Core.Implementation.HyperV;
using Replay.Core.Implementation.PushInstall;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Sql;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Implementation.Transfer.Validation.Contracts;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using WCFClientBase;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TK-03377 Marge TQS and BJS logics without duplication ")]
	public class TransferQueueService : ConfigurableService<TransferQueueServiceConfiguration>, ITransferQueueService
	{
		/// <summary>
		/// Section name for this service's settings, handed to the ConfigurableService base
		/// constructor.
		/// </summary>
		public const string TransferConfigurationName = "transferQueue";

		/// <summary>
		/// Upper bound passed to CheckInRange for MaxConcurrentTransfers in
		/// CheckConfigurationIsValid.
		/// </summary>
		public const uint MaxMaxConcurrentTransfers = 60;

		public const uint MinMaxConcurrentTransfers = 1;

		/// <summary>
		/// Bounds passed to CheckInRange for MaxRetries; a value outside them makes the
		/// configuration write fail.
		/// </summary>
		public const uint MaxMaxRetries = 60;

		public const uint MinMaxRetries = 0;

		/// <summary>
		/// Agent major version at or above which two HyperV VM agents are never treated as
		/// conflicting over shared disk signatures.
		/// </summary>
		private const int HyperVAgentlessWithoutAttachAgentVersion = 7;

	    /// <summary>
	    /// An agent whose last known version is below this is skipped. For a cluster, the lowest
	    /// node version is used: 5.4.2 is skipped, 5.4.3 is allowed.
	    /// </summary>
	    public static readonly Version MinSupportedAgentVersion = new Version(5, 4, 3);

		public static readonly Version DevelopersEnvironmentVersion = new Version(1, 0, 0, 0);

		/// <summary>
		/// Entries are added under the write lock right before StartTransfer. They are removed when
		/// they end, when starting throws, when they finish starting with Failed status, or when
		/// their queued job is cancelled.
		/// </summary>
		private readonly ConcurrentList<TransferQueueEntry> _runningEntries = new ConcurrentList<TransferQueueEntry>();

		/// <summary>
		/// Kept in ascending actual-priority order by AddEntryToQueueThreadUnsafe, FIFO among equal
		/// priorities; the first unblocked entry is the next one to start.
		/// </summary>
		private readonly ConcurrentList<TransferQueueEntry> _pendingEntries = new ConcurrentList<TransferQueueEntry>();

		/// <summary>
		/// Agent id and volume set pairs switched off by DeactivateScheduledTransfers. Non-forced
		/// entries for a pair are skipped at start, and a non-retry enqueue for the pair removes
		/// it. Matching uses Tuple equality, so it depends on how VolumeNameCollection compares.
		/// </summary>
		private readonly HashSet<Tuple<Guid, VolumeNameCollection>> _deactivatedProtectionGroups = new HashSet<Tuple<Guid, VolumeNameCollection>>();

		private readonly ITransferRequestValidatorFactory _transferRequestValidatorFactory;

		private readonly IBackgroundJobService _backgroundJobService;

		private readonly IBackgroundJobsProvider _backgroundJobsProvider;

		private readonly IEventGenerator _eventGenerator;

		private readonly ILicenseService _licenseService;

		private readonly IAgentsProvider _agentsProvider;

		private readonly IQueueEntryPromoter _entryPromoter;

		private readonly ITransferRequestEventDetailInfoSelector _transferRequestEventDetailInfoSelector;

		private readonly ITransferRequestConverter _transferRequestConverter;

		private readonly IExchangeService _exchangeService;

		/// <summary>
		/// Recursion is needed because locked paths nest. For example, EnqueueTransfer holds the
		/// write lock and reaches TryStartNextTransfer and HoldBlockedEntry, which take it again.
		/// </summary>
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// Ids of held-back entries. They stay in _pendingEntries, but TryStartNextTransfer passes
		/// over them until ReleaseBlockedEntry removes the id.
		/// </summary>
		private readonly HashSet<Guid> _blockedEntries = new HashSet<Guid>();

		private readonly IConfigurationService _configurationService;

	    /// <summary>
	    /// Set only by Dispose(true). EntryEndedHandler checks it so end events arriving after the
	    /// lock and lists are disposed are ignored.
	    /// </summary>
	    private bool _disposed;

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public Core.Contracts.Transfer.TransferQueueEntryInfoCollection AllEntriesInfo
		{
			get
			{
				// The read lock is taken because the concatenation enumerates both lists. The
				// running and pending properties below each read a single ConcurrentList without
				// the queue lock.
				using (LockForRead())
					return ConvertToTransferQueueEntryInfoCollection(AllEntriesThreadUnsafe);
			}
		}

		public Core.Contracts.Transfer.TransferQueueEntryInfoCollection RunningEntriesInfo
		{
			get { return ConvertToTransferQueueEntryInfoCollection(_runningEntries); }
		}

		public Core.Contracts.Transfer.TransferQueueEntryInfoCollection PendingEntriesInfo
		{
			get { return ConvertToTransferQueueEntryInfoCollection(_pendingEntries); }
		}

		public uint MaxRetries
		{
			get { return CurrentConfiguration.MaxRetries; }
		}

		private IEnumerable<TransferQueueEntry> AllEntriesThreadUnsafe
		{
			// Evaluated lazily, so callers enumerate it while holding the lock, as GetEntry,
			// CancelWhere and EnqueueTransferThreadUnsafe do.
			get { return _runningEntries.Concat(_pendingEntries); }
		}

		private bool ActiveTrasfersCountIsMax
		{
			get
			{
				// Counts active ITransferJob background jobs rather than _runningEntries, so
				// transfer jobs not started by this queue also use up slots.
				var activeTransferJobs = _backgroundJobsProvider.GetActiveJobs<ITransferJob>();
				// A null job list counts as not full. With MaxConcurrentTransfers 5 and 5 active
				// transfer jobs, this is true and no new start is attempted.
				return activeTransferJobs != null && activeTransferJobs.Count >= CurrentConfiguration.MaxConcurrentTransfers;
			}
		}

		public event EventHandler<ValueEventArgs<ITransferQueueEntry>> EntryEnded;

		public TransferQueueService(IAgentsProvider agentsProvider, ILicenseService licenseService,IEventGenerator eventGenerator, IBackgroundJobService backgroundJobService,
			IConfigurationService configurationService, ITransferRequestValidatorFactory transferRequestValidatorFactory, IQueueEntryPromoter queueEntryPromoter,
			ITransferRequestEventDetailInfoSelector transferRequestEventDetailInfoSelector, IBackgroundJobsProvider backgroundJobsProvider,
			ITransferRequestConverter transferRequestConverter, IExchangeService exchangeService)

            :base(configurationService, TransferConfigurationName, true)
		{
			_transferRequestValidatorFactory = transferRequestValidatorFactory;
			_backgroundJobService = backgroundJobService;
			_licenseService = licenseService;
			_eventGenerator = eventGenerator;
			_agentsProvider = agentsProvider;
			_transferRequestEventDetailInfoSelector = transferRequestEventDetailInfoSelector;
			_backgroundJobsProvider = backgroundJobsProvider;
			_transferRequestConverter = transferRequestConverter;
			_entryPromoter = queueEntryPromoter;
			_exchangeService = exchangeService;
			_configurationService = configurationService;
		}

		public IEnumerable<ITransferQueueEntry> EnqueueTransfers(IEnumerable<TransferRequest> requests)
		{
			// Requests are sorted by actual priority so lower values are enqueued, and possibly
			// started, first. ToArray forces every enqueue to run now. An element is null when a
			// retry for a deactivated pair was dropped.
			return requests.OrderBy(TransferQueueEntry.SelectActualPriorityFrom).Select(EnqueueTransfer).ToArray();
		}

		public ITransferQueueEntry EnqueueTransfer(TransferRequest request)
		{
			// The write lock covers the whole enqueue, including the start attempt it triggers.
			using (LockForWrite())
				return EnqueueTransferThreadUnsafe(request);
		}

		public void DeactivateScheduledTransfers(IEnumerable<TransferRequest> requests)
		{
			using (LockForWrite())
			{
				foreach (var transferRequest in requests)
				{
					// Only the first pending, non-forced entry with no log-truncation targets for
					// the same agent and volumes is removed; running entries are left alone.
					var entry = _pendingEntries.FirstOrDefault(e => !e.Request.IsForced && e.Request.LogTruncationTargets == Common.Contracts.Transfer.TargetComponentTypes.None && IsSuspectInRelevanceFor(transferRequest)(e));
					if (entry != null)
					{
						_pendingEntries.Remove(entry);
						TransferQueueLogger.TransferWasDeactivated(entry);
						_eventGenerator.GenerateEvent<TransferWasDeactivatedEvent, TransferEventDetailsInfo>(_transferRequestEventDetailInfoSelector.SelectInfo(transferRequest));
					}

          // Recorded even when no pending entry matched, so later non-forced starts for this agent
          // and volume set are skipped.
          _deactivatedProtectionGroups.Add(Tuple.Create(transferRequest.AgentId, transferRequest.VolumeNames));
				}
			}
		}

		public ITransferQueueEntry GetEntry(Guid id)
		{
			using (LockForRead())
			{
				// Searches running entries, then pending ones; entries that have ended are already
				// removed from both.
				var entry = AllEntriesThreadUnsafe.FirstOrDefault(e => e.Id == id);
				if (entry != null)
					return entry;
			}
			// Thrown after the read lock is released when the id is in neither list.
			throw new ArgumentException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.TransferQueryEntryIsMissing, id));
		}

		public void CancelAll()
		{
			TransferQueueLogger.Log(LogLevel.Warn, "Cancel all transfers entries from queue was started.");
			// The predicate matches every entry, running and pending.
			CancelWhere(i => true);
			TransferQueueLogger.Log(LogLevel.Info, "Cancel all transfers entries from queue was finished.");
		}

	    protected override void Dispose( bool disposing )
	    {
			// Repeat calls are ignored once a disposing call has run; a non-disposing call leaves
			// _disposed false.
			if (_disposed) return;
	        if(disposing)
	        {
				_lock.Dispose();
				_pendingEntries.Dispose();
				_runningEntries.Dispose();
				_disposed = true;
	        }
            base.Dispose( disposing );
	    }

		protected override void CheckConfigurationIsValid(TransferQueueServiceConfiguration config)
		{
			// The base checks run first; only then are the two ranges checked.
			base.CheckConfigurationIsValid(config);
			try
			{
				config.MaxRetries.CheckInRange(MinMaxRetries, MaxMaxRetries, TransferLocalization.MaxRetries);
				config.MaxConcurrentTransfers.CheckInRange(MinMaxConcurrentTransfers, MaxMaxConcurrentTransfers, TransferLocalization.MaxConcurrentTransfers);
			}
			catch (ArgumentException e)
			{
				// Range failures are rethrown as InvalidConfigurationException, the type that
				// OnInvalidConfigurationWrite receives.
				throw new InvalidConfigurationException(e);
			}
		}

		protected override void OnInvalidConfigurationWrite(TransferQueueServiceConfiguration config, InvalidConfigurationException exception)
		{
			base.OnInvalidConfigurationWrite(config, exception);
			// Rethrown after the base handling so the code writing an invalid configuration gets
			// the error.
			throw exception;
		}

		protected override void ApplyConfiguration(TransferQueueServiceConfiguration oldConfiguration, TransferQueueServiceConfiguration newConfiguration)
		{
			// On the first apply there is no old value to compare with, so nothing is started.
			if (oldConfiguration == null)
				return;

			// The uint difference wraps before the cast. Old 5 and new 3 give 4294967294, which
			// becomes -2 as an int, so the check below returns; old 3 and new 5 give 2.
			var concurrentTransfersChanges = (int)(newConfiguration.MaxConcurrentTransfers - oldConfiguration.MaxConcurrentTransfers);
			TransferQueueLogger.Log(LogLevel.Info, "Max concurrent transfers value was increased (increase = '{0}').", concurrentTransfersChanges);

			if (concurrentTransfersChanges <= 0)
				return;

			// At most min(increase, pending count) start attempts are made; an increase of 4 with
			// 2 pending gives 2 calls. Each call rechecks the active-job limit.
			Enumerable.Range(0, Math.Min(concurrentTransfersChanges, _pendingEntries.Count)).ForEach(_ => TryStartNextTransfer());
		}

        /// <summary>
        /// Without an agent name a plain TransferEventDetailsInfo is sent; with one, the extended
        /// type carries the name.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "It's ok")]
        protected void GenerateEvent<TEvent>(Guid agentId, VolumeNameCollection volumes = null, Exception exception = null, string agentName = null)
			where TEvent : EventBase<TransferEventDetailsInfo>, new()
		{
			var info = !string.IsNullOrEmpty(agentName)
				? new TransferEventDetailsInfoExtended {AgentIds = new AgentIdsCollection {agentId}, AgentName = agentName}
				: new TransferEventDetailsInfo {AgentIds = new AgentIdsCollection {agentId}};
			if (volumes != null)
			{
				// Volume names travel as the collection's string form.
				info.VolumeNames = volumes.ToString();
			}
			if (exception != null)
			{
				info.ErrorDetails = new ServerError(exception);
			}
			_eventGenerator.GenerateEvent<TEvent, TransferEventDetailsInfo>(info);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TODO")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "The easiest method I've ever seen")]
		protected virtual void TryStartNextTransfer(TransferQueueEntry entry)
		{
			// An entry with no volumes is cancelled, not started.
			if (!entry.Request.VolumeNames.Any())
			{
				entry.Cancel();
				TransferQueueLogger.TransferSkipped(entry);

				TryStartNextTransfer();
				return;
			}

			var agentId = entry.Request.AgentId;

			// Forced entries run even for deactivated pairs.
			if (!entry.IsForced && _deactivatedProtectionGroups.Contains(new Tuple<Guid, VolumeNameCollection>(agentId, entry.Request.VolumeNames)))
			{
				entry.Cancel();
				TransferQueueLogger.TransferSkipped(entry);
				TryStartNextTransfer();
				return;
			}

			IProtectedAgent agent;
			// The agent no longer exists, so this entry and every other queued or running entry
			// for the same agent are cancelled.
			if (!_agentsProvider.ProtectedAgents.TryGetValue(agentId, out agent))
			{
				entry.Cancel();
				CancelWhere(i => i.Request.AgentId == agentId);
				TransferQueueLogger.Log(LogLevel.Info, "Transfers for deleted agent (agent id = '{0}') were deleted from queue.", agentId);

				TryStartNextTransfer();
				return;
			}

			// The requested protection group was removed from the agent's protection
			// configuration.
			if (agent.Configuration.OfProtection.Get().ProtectionGroups.All(group => group.Id != entry.Request.ProtectionGroupId))
			{
				GenerateEvent<TransferSkippedProtectionGroupMissedEvent>(agent.Id);
				entry.Cancel();
				TryStartNextTransfer();
				return;
			}

			// Scheduled entries for a paused agent are dropped; forced ones continue.
			if (!entry.Request.IsForced && IsPaused(entry))
			{
				TransferQueueLogger.ScheduledTransferOfPausedAgentWasDeletedFromQueue(entry);
				entry.Cancel();
				TryStartNextTransfer();
				return;
			}

			var currentAgentMinSupportedAgentVersion = agent.Configuration.ProtectionSettings.Get().LastKnownVersion;
			// For a cluster the minimum node version decides, so one old node blocks the whole
			// cluster's transfer.
			var clusterAgent = agent as IClusterAgent;
			if (clusterAgent != null)
			{
				var nodeAgents = clusterAgent.ClusterNodeAgents;
				currentAgentMinSupportedAgentVersion = nodeAgents.Min(m => m.LastKnownVersion);
			}

			if (DevelopersEnvironmentVersion != currentAgentMinSupportedAgentVersion && MinSupportedAgentVersion > currentAgentMinSupportedAgentVersion)
			{
				GenerateEvent<TransferSkippedUnsupportedAgentEvent>(agent.Id, exception: null, agentName: agent.DisplayName);
				entry.Cancel();
				TryStartNextTransfer();
				return;
			}

			var repository = _agentsProvider.ProtectedAgents[agentId].Repository;
			if (repository == null)
			{
				GenerateEvent<TransferSkippedRepositoryUnreachableEvent>(entry.Request.AgentId);
				entry.Cancel();
				TryStartNextTransfer();
				return;
			}

			// Blocking jobs are looked up by agent and by the agent's repository.
			var blockingJob = GetBlockingJobBy(agentId, repository.Id);
			if (blockingJob != null)
			{
				TransferQueueLogger.TransferBlockedByAnotherJob(entry);
				// The entry goes back into the pending list but is marked blocked. Either the
				// job's continuation or a dynamic blocker's ConditionChanged event releases it.
				HoldBlockedEntry(entry);
				blockingJob.ContinueWith(() => ReleaseBlockedEntry(entry));
				var dynamicBlocker = blockingJob as IDynamicBlocker;
				if (dynamicBlocker != null)
				{
					dynamicBlocker.ConditionChanged += ((sender, args) => ReleaseBlockedEntry(entry));
				}
				TryStartNextTransfer();
				return;
			}

			// A recorded connection error stops the start. Unauthorized errors cancel the entry;
			// other errors fail it and store the error.
			var lastError = agent.GetLastAgentConnectionError();
			if (lastError != null)
			{
				TransferQueueLogger.TransferSkipped(entry);
				if (lastError is HttpUnauthorizedRequestException)
				{
					GenerateEvent<TransferSkippedAgentUnauthorizedEvent>(entry.Request.AgentId);
					entry.Cancel();
				}
				else
				{
					GenerateEvent<TransferSkippedAgentOfflineEvent>(entry.Request.AgentId);
					DoFail(entry, lastError);
				}
				TryStartNextTransfer();
				return;
			}

			// A transfer the license does not allow is cancelled without an event.
			if (!_licenseService.IsTransferAllowed(entry.Request))
			{
				entry.Cancel();
				TryStartNextTransfer();
				return;
			}

			TransferQueueEntry blockingEntry;
			// The conflict check and the add to running happen under one write lock, so two starts
			// cannot both pass the check against each other.
			using (LockForWrite())
			{
				blockingEntry = _runningEntries.FirstOrDefault(x => IsBlockingFor(x, entry));

				if (blockingEntry == null)
				{
					_runningEntries.Add(entry);
				}
			}
			if (blockingEntry != null)
			{
				// Held until the conflicting running entry raises Ended.
				HoldBlockedEntry(entry);
				blockingEntry.Ended += ((sender, args) => ReleaseBlockedEntry(entry));
				TryStartNextTransfer();
				return;
			}

			try
			{
				// If starting throws, the entry is removed from running and marked Failed, and the
				// exception reaches whoever triggered the start.
				StartTransfer(entry);
			}
			catch (Exception exception)
			{
				_logger.ErrorException(exception, "Failed to start a transfer");
				using (LockForWrite())
				{
					if (_runningEntries.Contains(entry))
						_runningEntries.Remove(entry);
				}

				DoFail(entry, exception);
				throw;
			}

			// StartTransfer can mark the entry Failed without throwing, for example on a
			// validation error; only then does the entry leave the running list here.
			if (entry.Status != TransferQueueEntryStatus.Failed)
				return;

			using (LockForWrite())
			{
				if (_runningEntries.Contains(entry))
					_runningEntries.Remove(entry);
			}
		}

		/// <summary>
		/// Re-sorts an entry after its priority changes. Remove returns false for entries that are
		/// not pending, so running or in-flight entries are not reinserted.
		/// </summary>
		private void PriorityChangedHandler(object sender, EventArgs args)
		{
			var entry = (TransferQueueEntry)sender;
			using (LockForWrite())
			{
				if (_pendingEntries.Remove(entry))
					AddEntryToQueueThreadUnsafe(entry);
			}
		}

		/// <summary>
		/// Once a job exists, cancellation goes through the job; before that, only the entry's
		/// status is set.
		/// </summary>
		private static void EntryCancellingHandler(object sender, EventArgs args)
		{
			var entry = (TransferQueueEntry)sender;
			if (entry.TransferJob != null)
				entry.TransferJob.Cancel();
			else
				entry.Status = TransferQueueEntryStatus.Cancelled;
		}

		/// <summary>
		/// Removes the entry from whichever list holds it. Only an entry that was running frees a
		/// slot for the next start; a pending entry ending does not trigger one.
		/// </summary>
		private void EntryEndedHandler(object sender, EventArgs args)
		{
			if (_disposed)
				return;
			var entry = (TransferQueueEntry)sender;
			bool wasRunningTransfer;
			using (LockForWrite())
			{
				wasRunningTransfer = _runningEntries.Remove(entry);
				if (!wasRunningTransfer)
					_pendingEntries.Remove(entry);
			}
			if (EntryEnded != null)
				EntryEnded(this, new ValueEventArgs<ITransferQueueEntry>(entry));

			TransferQueueLogger.TransferWasCompleted(entry);
			if (wasRunningTransfer)
				TryStartNextTransfer();
		}

		/// <summary>
		/// Takes a snapshot under the read lock, with Queued entries ordered first, and then
		/// cancels outside the lock. ReaderWriterLockSlim throws if a thread holding read mode
		/// enters write mode, which handlers such as EntryEndedHandler do.
		/// </summary>
		private void CancelWhere(Func<TransferQueueEntry, bool> predicate)
		{
			List<TransferQueueEntry> queuedJobsToCancel;
			using (LockForRead())
				queuedJobsToCancel = AllEntriesThreadUnsafe
					.Where(predicate)
					.OrderBy(entry => entry.Status == TransferQueueEntryStatus.Queued ? 1 : 2)//Cancel queued jobs before removing from queue
					.ToList();

			queuedJobsToCancel
				.AsParallel()
				.ForEach(i => i.Cancel());
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's ok bro")]
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok bro")]
		private IBackgroundJob GetBlockingJobBy(Guid agentId, Guid? repositoryId)
		{
			IBackgroundJob backgroundJob = _backgroundJobsProvider.GetRunningJobs<IDeleteRecoveryPointsJob>(agentId).FirstOrDefault();

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IDownloadExchangeDllsJob>(agentId).FirstOrDefault();

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IRollbackJob>().FirstOrDefault(job => job.CurrentAgentId == agentId);

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IRestoreJob>(agentId).FirstOrDefault();

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IPushInstallJob>(agentId).FirstOrDefault();

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IAgentMigrationJob>(agentId).FirstOrDefault(job => !job.LastChainMigrated);

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<NightlyAttachabilityJob>(agentId).FirstOrDefault(job => job.IsAgentSideAttachabilityEnabled);

			if (backgroundJob == null)
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<RecoveryPointAttachabilityJob>(agentId).FirstOrDefault(job => job.IsAgentSideAttachabilityEnabled);

			// For HyperV VM agents, the checks add transfers sharing disks, cluster membership or
			// SMB hosts, rollbacks on shared disks, protect jobs, and add-agent jobs depending on
			// this agent. The parent host's concurrent-transfer cap is checked last.
			if (_agentsProvider.HyperVVirtualMachineAgents.ContainsKey(agentId))
			{
				if (backgroundJob == null)
					backgroundJob = _backgroundJobsProvider.GetRunningJobs<ITransferJob>().FirstOrDefault(job => IsHyperVJobRunningForAgentWithTheSameDiskId(agentId, job) ||
					                                                                                              IsTransferJobRunningForClusterOrVirtualMachine(agentId, job.Request.AgentIds.First()) ||
					                                                                                              IsHyperVTransferJobRunningForSmbAgent(agentId, job.Request.AgentIds.First()));

				if (backgroundJob == null)
					backgroundJob = _backgroundJobsProvider.GetRunningJobs<IRollbackJob>().FirstOrDefault(job => IsHyperVJobRunningForAgentWithTheSameDiskId(agentId, job));

				if (backgroundJob == null)
					backgroundJob = _backgroundJobsProvider.GetRunningJobs<ProtectHyperVVirtualMachineJob>(agentId).FirstOrDefault();

				if (backgroundJob == null)
					backgroundJob = _backgroundJobsProvider.GetRunningJobs<AddAgentJob>().FirstOrDefault(job => job.Request.DependedAgentIds.Contains(agentId)) ??
									GetHyperVMaxConcurrentTransferLimitExceededBlockingJob(agentId, _backgroundJobsProvider.GetRunningJobs<ITransferJob>());
			}

			// For a HyperV cluster agent, any running transfer for one of its VMs blocks.
			if (_agentsProvider.HyperVClusterAgents.ContainsKey(agentId))
			{
				if (backgroundJob == null)
					backgroundJob = _backgroundJobsProvider.GetRunningJobs<ITransferJob>().FirstOrDefault(job => IsTransferJobRunningForClusterOrVirtualMachine(job.Request.AgentIds.First(), agentId));
			}

			if (backgroundJob != null)
			{
				return backgroundJob;
			}

			// Repository jobs are checked only when nothing above matched and the agent has a
			// repository id.
			if (repositoryId != null)
			{
				backgroundJob = _backgroundJobsProvider.GetRunningJobs<IMaintainRepositoryJob>().FirstOrDefault(job => job.RepositoryId == repositoryId) ??
				                _backgroundJobsProvider.GetRunningJobs<ICheckRepositoryJob>().FirstOrDefault(job => job.RepositoryId == repositoryId) ??
				                _backgroundJobsProvider.GetRunningJobs<ICheckRepositoryIntegrityJob>().FirstOrDefault(job => job.RepositoryId == repositoryId) ??
				                _backgroundJobsProvider.GetRunningJobs<IO3EServiceUpgradeJob>().FirstOrDefault(job => job.Repositories.Any(repo => repo.Id == repositoryId)) ??
				                GetIncompatibleIndexFileDeleteJob(repositoryId) ??
				                _backgroundJobsProvider.GetActiveJobs<INightlyDeferredDeleteJob>().FirstOrDefault(job => ((NightlyDeferredDeleteJob) job).Request.RepositoryId == repositoryId);
			}
			
			return backgroundJob;
		}

		/// <summary>
		/// Reads the deferred-delete settings on each call. Index file delete jobs for the
		/// repository block only while the nightly job is enabled.
		/// </summary>
		private IBackgroundJob GetIncompatibleIndexFileDeleteJob(Guid? repositoryId)
		{
			NightlyDeferredDeleteSettings settings = null;
			using (var reader = _configurationService.GetReader())
			{
				settings = reader.ReadSetting<NightlyDeferredDeleteSettings>("NightlyDeferredDelete");
			}
			return settings.IsNightlyJobEnabled 
				? _backgroundJobsProvider.GetRunningJobs<IIndexFileDeleteJob>().FirstOrDefault(
					job => ((IndexFileDeleteJob) job).Request.RepositoryId == repositoryId)
				: null;
		}

		/// <summary>
		/// Checks whether a running entry conflicts with a pending one: the same agent, a pending
		/// cluster with the running entry as one of its nodes, a pending node whose cluster is
		/// running, or two HyperV VMs sharing disks. For a pending cluster, only the node test
		/// applies.
		/// </summary>
		private bool IsBlockingFor(ITransferQueueEntry runningEntry, ITransferQueueEntry pendingEntry)
		{
			var pendingAgentId = pendingEntry.Request.AgentId;
			var runningAgentId = runningEntry.Request.AgentId;
			if (pendingAgentId == runningAgentId)
				return true;
			var pendingClusterAgent = _agentsProvider.ClusterAgents.GetValueOrDefault(pendingAgentId);
			if (pendingClusterAgent != null)
				return pendingClusterAgent.ClusterNodeAgents.Any(pendingNode => pendingNode.Id == runningAgentId);
			var pendingClusterNodeAgent = _agentsProvider.ClusterNodesAgents.GetValueOrDefault(pendingAgentId);
			if (pendingClusterNodeAgent != null)
				return pendingClusterNodeAgent.ClusterAgent != null && pendingClusterNodeAgent.ClusterAgent.Id == runningAgentId;
			var pendingHyperVVmAgent = _agentsProvider.HyperVVirtualMachineAgents.GetValueOrDefault(pendingAgentId);
			var runningHyperVAgent = _agentsProvider.HyperVVirtualMachineAgents.GetValueOrDefault(runningAgentId);
			if (pendingHyperVVmAgent != null && runningHyperVAgent != null)
				return IsHyperVJobRunningForAgentWithTheSameDiskId(pendingAgentId, runningAgentId);
			return false;
		}

		/// <summary>
		/// The caller has already taken the entry out of _pendingEntries. So if ChangePriority
		/// raises PriorityChangedHandler, the handler's Remove fails and the entry is inserted only
		/// once, here.
		/// </summary>
		private void HoldBlockedEntry(TransferQueueEntry entry)
		{
			using (LockForWrite())
			{
				_blockedEntries.Add(entry.Id);
				entry.ChangePriority(PriorityChangeType.ForNewRunningEntry);
				AddEntryToQueueThreadUnsafe(entry);
			}
			// Set after the lock is released, just after the entry is back in the pending list.
			entry.Status = TransferQueueEntryStatus.Blocked;
		}

		/// <summary>
		/// Can be called more than once, for example by a job continuation and then by
		/// ConditionChanged. Entries that have already finished are ignored. The next start takes
		/// the first unblocked pending entry, not necessarily this one.
		/// </summary>
		private void ReleaseBlockedEntry(TransferQueueEntry entry)
		{
			if (!IsDone(entry.Status))
			{
				using (LockForWrite())
					_blockedEntries.Remove(entry.Id);
				entry.Status = TransferQueueEntryStatus.Queued;
				TryStartNextTransfer();
			}
		}

		private static bool IsDone(TransferQueueEntryStatus status)
		{
			return status == TransferQueueEntryStatus.Succeeded || status == TransferQueueEntryStatus.Cancelled || status == TransferQueueEntryStatus.Failed;
		}

		private bool IsPaused(TransferQueueEntry entry)
		{
			// The indexer expects the agent to exist; TryStartNextTransfer checks that before
			// calling this.
			return _agentsProvider.ProtectedAgents[entry.Request.AgentId].Configuration.OfProtection.IsPaused;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is handled in a specific way here")]
		private void StartTransfer(TransferQueueEntry entry)
		{
			entry.Status = TransferQueueEntryStatus.Running;

			// Works on a snapshot, so re-sorting caused by PriorityChanged does not disturb the
			// loop.
			var pendingEntries = _pendingEntries.ToArray();
			pendingEntries.ForEach(i => i.ChangePriority(PriorityChangeType.ForNewRunningEntry));

			var validator = _transferRequestValidatorFactory.CreateValidator(entry.Request);
			try
			{
				// On a validation failure the entry is failed and returned; the caller then
				// removes it from running because its status is Failed.
				validator.Validate();
			}
			catch (Exception e)
			{
				GenerateEvent<TransferFailedEvent>(entry.Request.AgentId, entry.Request.VolumeNames, e);
				DoFail(entry, e);
				return;
			}

			var transferRequest = _transferRequestConverter.ConvertToTransferJobRequest(entry.Request);
			try
			{
				// Downloading the Exchange DLLs is best effort: errors are only logged, and the
				// transfer is pushed anyway.
				DownloadExchangeDlls(transferRequest);
			}
			catch (Exception e)
			{
				_logger.DebugException(e, "Failed to download Exchange DLLs.");
			}
			entry.TransferJob = (ITransferJob)_backgroundJobService.PushJobToStart(transferRequest);
			// When the pushed job is cancelled while still queued, its entry leaves the running
			// list. Only senders of the concrete TransferJob type are matched.
			entry.TransferJob.QueuedJobIsCanceled += (sender, args) =>
											{
												var transferJob = sender as TransferJob;
												if (transferJob != null)
												{
													using (LockForWrite())
													{
														var transferQueueEntry =
															_runningEntries.FirstOrDefault(j => j.TransferJob == transferJob);

														if (transferQueueEntry != null)
														{
															_runningEntries.Remove(transferQueueEntry);
														}
													}
												}
											};

			// On completion, the job's final status is copied onto the entry.
			entry.TransferJob.ContinueWith(CreateJobContinuationFor(entry), JobStatusFlags.COMPLETED, false);
		}

		private void DownloadExchangeDlls(TransferJobRequest transferRequest)
		{
			IProtectedAgent agent;

			// SingleOrDefault throws if the request has more than one agent id; that error is
			// caught and logged by StartTransfer.
			if (!_agentsProvider.ProtectedAgents.TryGetValue(transferRequest.AgentIds.SingleOrDefault(), out agent))
				return;

			var clusterAgent = agent as IClusterAgent;
			AgentMetadata metadata = null;
			if (clusterAgent != null)
			{
				// For a cluster, the first reachable node whose cached metadata shows a supported
				// Exchange install is used; if no node qualifies, nothing is downloaded.
				foreach (var nodeAgent in clusterAgent.ClusterNodeAgents.Where(node => node.IsReachable()))
				{
					metadata = nodeAgent.GetCachedMetadata();
					if (metadata != null && metadata.ExchangeMetadata != null && metadata.ExchangeMetadata.IsExchangeInstalled && metadata.ExchangeMetadata.IsSupportedVersion && metadata.ExchangeMetadata.IsSupportedPlatform)
					{
						agent = nodeAgent;
						break;
					}
					metadata = null;
				}
				if (metadata == null)
				{
					return;
				}
			}
			else
			{
				metadata = agent.GetCachedMetadata();
			}

			var request = _exchangeService.CreateDownloadExchangeDllsRequest(agent, metadata);

			// A null request means there is nothing to download.
			if (request == null)
				return;

			if (clusterAgent != null)
				request.AgentIds = new AgentIdsCollection(new[] { clusterAgent.Id });

			_backgroundJobService.PushJobToStart(request);
		}

		/// <summary>
		/// The caller must hold the write lock. The entry goes before the first entry with a
		/// strictly greater priority value: with priorities [1,3,3,5], a new 3 lands at index 3,
		/// giving [1,3,3,3,5].
		/// </summary>
		private void AddEntryToQueueThreadUnsafe(TransferQueueEntry entry)
		{
			var i = _pendingEntries.IndexOf(e => TransferQueueEntry.SelectActualPriorityFrom(e.Request) > TransferQueueEntry.SelectActualPriorityFrom(entry.Request));
			if (i < 0)
				_pendingEntries.Add(entry);
			else
				_pendingEntries.Insert(i, entry);
		}

		private void TryStartNextTransfer()
		{
			// The limit is checked before the lock is taken.
			if (ActiveTrasfersCountIsMax)
				return;
			TransferQueueEntry entry;
			using (LockForWrite())
			{
				// Blocked entries are passed over, so a later unblocked entry can start ahead of
				// them.
				entry = _pendingEntries.FirstOrDefault(i => !_blockedEntries.Contains(i.Id));
				if (entry == null)
					return;
				// Removed under the lock so two concurrent calls cannot take the same entry.
				_pendingEntries.Remove(entry);
			}
			TryStartNextTransfer(entry);
		}

		/// <summary>
		/// Know that we cannot do transfer-via-SMB in parallel by two separate CBTPs
		/// </summary>
		private bool IsHyperVTransferJobRunningForSmbAgent(Guid pendingAgentId, Guid runningAgentId)
		{
			// Only a pending VM's remote device volumes are considered. The check is true when any
			// possible owner host of those volumes resolves to the running job's agent.
			IHyperVVirtualMachineAgent pendingHyperVVmAgent;
			if (!_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(pendingAgentId, out pendingHyperVVmAgent))
				return false;
			var runningJobAgent = _agentsProvider.ProtectedAgents[runningAgentId];
			var metadata = pendingHyperVVmAgent.GetCachedMetadata(requestIfMissing: true);
			var smbHyperVDevices = metadata.Volumes
				.OfType<HyperVDeviceAsVolume>()
				.Where(volume => volume.IsRemote)
				.ToList();
			if (smbHyperVDevices.IsNullOrEmpty())
				return false;
			var runningJobHosts = smbHyperVDevices.SelectMany(v => v.PossibleOwnerHosts);
			return runningJobHosts.Any(host => _agentsProvider.ProtectedAgents.FindByHostName(host) == runningJobAgent);
		}

		/// <summary>
		/// Know that we cannot do agentless transfer in parallel transfer to the same storage
		/// </summary>
		private bool IsHyperVJobRunningForAgentWithTheSameDiskId(Guid agentId, IBackgroundJob runningJob)
		{
			return IsHyperVJobRunningForAgentWithTheSameDiskId(agentId, runningJob.Request.AgentIds.First());
		}

		/// <summary>
		/// Know that we cannot do agentless transfer in parallel transfer to the same storage
		/// </summary>
		private bool IsHyperVJobRunningForAgentWithTheSameDiskId(Guid pendingAgentId, Guid runningAgentId)
		{
			// Missing lookups leave null, and the same-parent check then returns false.
			_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(runningAgentId, out var runningJobAgent);
			_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(pendingAgentId, out var pendingJobAgent);
			if (!IsHyperVVirtualMachineAgentsHaveSameParent(runningJobAgent, pendingJobAgent))
			{
				return false;
			}

			// If either agent is at version 7 or above, shared disks do not block. Two version-6
			// agents with disk signatures {A,B} and {B} do conflict.
			if (runningJobAgent.LastKnownVersion.Major >= HyperVAgentlessWithoutAttachAgentVersion || pendingJobAgent.LastKnownVersion.Major >= HyperVAgentlessWithoutAttachAgentVersion)
			{
				return false;
			}
			var runningAgentDiskIds = runningJobAgent.GetCachedMetadata().Volumes.Cast<HyperVDeviceAsVolume>().Select(volume => volume.DiskSignature);
			var pendingJobAgentDiskIds = pendingJobAgent.GetCachedMetadata().Volumes.Cast<HyperVDeviceAsVolume>().Select(volume => volume.DiskSignature);
			if (pendingJobAgentDiskIds.Any(x => runningAgentDiskIds.Contains(x)))
			{
				return true;
			}
			return false;
		}

		private IBackgroundJob GetHyperVMaxConcurrentTransferLimitExceededBlockingJob(Guid agentId, IEnumerable<IBackgroundJob> runningJobs)
		{
			var jobsCount = 0;
			_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(agentId, out var agent);
			if (agent == null)
			{
				return null;
			}

			// Counts running transfer jobs for VMs under the same parent and returns the job at
			// which the count reaches the cap. With a cap of 2 and jobs [sibling, other, sibling],
			// counts go 1,1,2 and the third job is returned.
			var maxJobs = (int)agent.GetParentHyperVServerAgent().HyperVProtectionSettings.Get().MaxConcurrentHyperVTransfers;
			foreach (var runningJob in runningJobs)
			{
				_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(runningJob.Request.AgentIds.First(), out var runningJobAgent);
				if (IsHyperVVirtualMachineAgentsHaveSameParent(runningJobAgent, agent))
				{
					jobsCount++;
				}

				// With a cap of 0, the first running job is returned whatever its agent; with no
				// running jobs, the result is null.
				if (jobsCount >= maxJobs)
				{
					return runningJob;
				}
			}
			return null;
		}

		/// <summary>
		/// Argument order matters. The caller for a pending VM passes the running agent as the
		/// cluster, and the caller for a pending cluster passes the running agent as the VM.
		/// </summary>
		private bool IsTransferJobRunningForClusterOrVirtualMachine(Guid virtualMachineAgentId, Guid clusterAgentId)
		{
			_agentsProvider.HyperVClusterAgents.TryGetValue(clusterAgentId, out var clusterAgent);
			if (clusterAgent == null)
			{
				return false;
			}
			_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(virtualMachineAgentId, out var vmAgent);
			if (vmAgent == null)
			{
				return false;
			}
			return clusterAgent.VirtualMachineAgents.Contains(vmAgent);
		}

		private static bool IsHyperVVirtualMachineAgentsHaveSameParent(IHyperVVirtualMachineAgent firstVmAgent, IHyperVVirtualMachineAgent secondVmAgent)
		{
			// Parents match when the parent agent ids are equal, or when the first VM's host is a
			// cluster node and both hosts report the same parent cluster id. A null agent gives
			// false.
			return firstVmAgent != null && secondVmAgent != null &&
			       (firstVmAgent.ParentAgentId == secondVmAgent.ParentAgentId ||
			        (firstVmAgent.GetParentHyperVServerAgent().IsCluster && firstVmAgent.GetParentHyperVServerAgent().ParentClusterId == secondVmAgent.GetParentHyperVServerAgent().ParentClusterId));
		}

		/// <summary>
		/// Records the error and status only; removing the entry from the lists is left to the
		/// callers.
		/// </summary>
		private static void DoFail(TransferQueueEntry entry, Exception e)
		{
			entry.LastError = e;
			entry.Status = TransferQueueEntryStatus.Failed;
			TransferQueueLogger.CannotStartTransfer(entry);
		}

		/// <summary>
		/// Matches on agent id and equal volume sets. It is shared by deactivation and by the
		/// duplicate lookup on enqueue.
		/// </summary>
		private static Func<ITransferQueueEntry, bool> IsSuspectInRelevanceFor(TransferRequest request)
		{
			return entry =>
				entry.Request.AgentId == request.AgentId
			 && entry.Request.VolumeNames.Equals(request.VolumeNames);
		}

		private static Action<BackgroundJobInfo> CreateJobContinuationFor(TransferQueueEntry entry)
		{
			return info =>
			{
				// Statuses other than these three leave the entry unchanged.
				switch (info.Status)
				{
					case JobStatus.Succeeded:
						entry.Status = TransferQueueEntryStatus.Succeeded;
						break;
					case JobStatus.Failed:
						entry.LastError = entry.TransferJob.FailureReasonException;
						entry.Status = TransferQueueEntryStatus.Failed;
						break;
					case JobStatus.Canceled:
						entry.Status = TransferQueueEntryStatus.Cancelled;
						break;
				}
			};
		}

		private ITransferQueueEntry EnqueueTransferThreadUnsafe(TransferRequest request)
		{
			var agentId = request.AgentId;

			// For a deactivated pair, a retry is only logged and gets null back, while a non-retry
			// request reactivates the pair and continues.
			if (!request.IsForced && _deactivatedProtectionGroups.Contains(new Tuple<Guid, VolumeNameCollection>(agentId, request.VolumeNames)))
			{
				if (request.IsRetry)
				{
					//Create an entry not for Start() but for Log() only!
					TransferQueueLogger.TransferSkipped(new TransferQueueEntry(request));
					return null;
				}
				_deactivatedProtectionGroups.Remove(new Tuple<Guid, VolumeNameCollection>(agentId, request.VolumeNames));
				TransferQueueLogger.TransferWasActivated(new TransferQueueEntry(request));
			}

			// The oldest matching running or pending entry is offered to the promoter. A new entry
			// is created only if there is no match or the promoter returns null; otherwise the
			// existing entry is returned.
			if(!(AllEntriesThreadUnsafe.OrderBy(x => x.CreationTime).FirstOrDefault(IsSuspectInRelevanceFor(request)) is TransferQueueEntry entry) || 
				 _entryPromoter.TryPromote(entry, request) == null)
			{
				entry = new TransferQueueEntry(request);
				entry.PriorityChanged += PriorityChangedHandler;
				entry.Cancelling += EntryCancellingHandler;
				entry.Ended += EntryEndedHandler;
				AddEntryToQueueThreadUnsafe(entry);
				TransferQueueLogger.TransferWasAdded(entry);

				var repository = _agentsProvider.ProtectedAgents[agentId].Repository;
				// Checked after the entry is added. The put-in-queue event is raised when the
				// limit, a blocking job or a conflicting running entry would stop an immediate
				// start.
				if (ActiveTrasfersCountIsMax || GetBlockingJobBy(agentId, repository?.Id) != null || _runningEntries.FirstOrDefault(x => IsBlockingFor(x, entry)) != null)
				{
					_eventGenerator.GenerateEvent<TransferPutInQueueEvent, TransferEventDetailsInfo>(_transferRequestEventDetailInfoSelector.SelectInfo(request));
				}
				TryStartNextTransfer();
			}
			return entry;
		}

		/// <summary>
		/// The returned disposable leaves read mode when disposed; it is used with using.
		/// </summary>
		private IDisposable LockForRead()
		{
			_lock.EnterReadLock();
			return Disposable.Create(_lock.ExitReadLock);
		}

		private IDisposable LockForWrite()
		{
			_lock.EnterWriteLock();
			return Disposable.Create(_lock.ExitWriteLock);
		}

		private static Core.Contracts.Transfer.TransferQueueEntryInfoCollection ConvertToTransferQueueEntryInfoCollection(IEnumerable<ITransferQueueEntry> source)
		{
			// Converts the entries to info objects right away with ToList, so the result does not
			// track later queue changes.
			return new Core.Contracts.Transfer.TransferQueueEntryInfoCollection(source.Select(i => i.ExtractInfo()).ToList());
		}
	}
}
