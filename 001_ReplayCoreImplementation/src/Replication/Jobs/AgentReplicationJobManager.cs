/*
 * Turns protection events into replication work: each agent is paired with every slave core that
 * replicates it, queued, and then either merged into a waiting replication job or pushed as a new
 * background job. Initialize subscribes handlers for mount checks, nightly checks, explicit
 * replicate requests, agent additions and settings changes, recovery point deletions, finished
 * rollups and the end of nightly jobs. All of these handlers write into one shared concurrent
 * pending queue, except that checks run as nightly jobs park their agent ids in a second list
 * until NightlyJobsCompleted drains it. A single loop task started by Initialize reads that queue
 * about once a second and handles one item per pass. Dispose waits for that task, which ends when
 * the shutdown token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Services;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Reporting.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Replication.Jobs
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Aha")]
    public class AgentReplicationJobManager : BaseService, IAgentReplicationJobManager
    {
        #region private fields

        /// <summary>
        /// Static, so every instance writes to the same class logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// All dependencies are only stored by the constructor; none of their events are subscribed
        /// until Initialize runs.
        /// </summary>
        private readonly IReplicationService          _replicationService;
        private readonly IAgentsProvider              _agentsProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly IBackgroundJobService        _backgroundJobService;
        private readonly IRecoveryPointsService _recoveryPointsService;
        private readonly IExchangeService              _exchangeService;
        private readonly ISqlService                  _sqlService;
        private readonly IOracleService               _oracleService;
        private readonly INightlyJobsService          _nightlyJobsService;
        private readonly IRemoteCoresProvider         _remoteCoresProvider;
        private readonly IBackgroundJobEventGenerator _backgroundJobEventGenerator;

        /// <summary>
        /// Taken from the services container; it both stops the scheduler loop and is passed to
        /// StartNew, so a shutdown cancels the loop task.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        #region pending

        /// <summary>
        /// Shared between the event handlers that add or update items and the scheduler loop that
        /// removes them. Duplicates are detected with Contains, so the equality of
        /// AgentPendingQueueItem decides which agent and core pairs count as the same entry.
        /// </summary>
        private ConcurrentList<AgentPendingQueueItem> _pendingQueue;
        /// <summary>
        /// Agents whose checks ran inside a nightly job; NightlyJobsCompletedEventHandler queues
        /// them and empties the list.
        /// </summary>
        private ConcurrentList<Guid>                  _agentIdsPendingReplication;

        #endregion

        #region thread fields

        /// <summary>
        /// Also the gap between two processed items, because the loop waits once per pass and
        /// handles at most one item per pass.
        /// </summary>
        private static readonly TimeSpan SchedulerWaitInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The task running DoStartJob; Dispose waits on it and then releases it.
        /// </summary>
        private Task                     _jobStarter;

        #endregion

        /// <summary>
        /// Marks a finished dispose so that a second Dispose call does nothing.
        /// </summary>
        private volatile bool _disposed;

        #endregion

        #region Public Interface

        public AgentReplicationJobManager(
            IReplicationService          replicationService,
            IAgentsProvider              agentsProvider,
            IBackgroundJobService        backgroundJobService,
            IExchangeService             exchangeService,
            ISqlService                  sqlService,
            IOracleService               oracleService,
            INightlyJobsService          nightlyJobsService,
            IRemoteCoresProvider         remoteCoresProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IRecoveryPointsService  recoveryPointsService,
            IBackgroundJobEventGenerator backgroundJobEventGenerator,
            IServicesContainer           servicesContainer)
        {
            _agentsProvider = agentsProvider;
            _replicationService = replicationService;
            _exchangeService = exchangeService;
            _backgroundJobService = backgroundJobService;
            _sqlService = sqlService;
            _oracleService = oracleService;
            _nightlyJobsService = nightlyJobsService;
            _remoteCoresProvider = remoteCoresProvider;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _recoveryPointsService = recoveryPointsService;
            _backgroundJobEventGenerator = backgroundJobEventGenerator;
            // Both collections are created here, so handlers that fire before or during Initialize
            // never see null.
            _agentIdsPendingReplication = new ConcurrentList<Guid>();
            _pendingQueue = new ConcurrentList<AgentPendingQueueItem>();

            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
        }

        public override void Initialize()
        {
            base.Initialize();
            // A mount check queues the recovery point's agent, plus its parent agent or cluster,
            // for each slave core that replicates it.
            _exchangeService.RecoveryPointMountChecked += (sender, args) => AddPendingQueueItems(args.RecoveryPoint.AgentId);

            // The three nightly-style checks share one handler, which queues at once or defers
            // until nightly jobs complete.
            _exchangeService.ChecksumChecked += NightlyJobEventHandler;
            _sqlService.AttachabilityChecked += NightlyJobEventHandler;
            _oracleService.OracleIntegrityChecked += NightlyJobEventHandler;

            _replicationService.ReplicateAgent += ReplicateAgentEventsHandler;

            // Every added agent also gets a handler on its replication settings, so a priority
            // change is applied to items already waiting in the queue. A sender that is not an
            // IAgent is ignored.
            _agentsServiceEventsProvider.AgentAdded += (__, a) => a.Agent.Configuration.ReplicationSettings.Changed += (sender, c) =>
            {
                if (sender is IAgent agent)
                {
                    ChangeAgentPendingItemsPriority(agent.Id, c.Config.Priority);
                }
            };

            // This subscribes to the same AgentAdded event, so a newly added protected agent is
            // queued right away.
            _agentsServiceEventsProvider.AgentAdded += ProtectedAgentChangedEventHandler;

            _recoveryPointsService.AgentRecoveryPointsDeleted += RecoveryPointsDeleted;
            _backgroundJobEventGenerator.JobCompleted += JobFinishedEventHandler;
            _nightlyJobsService.NightlyJobsCompleted += NightlyJobsCompletedEventHandler;

            // Started last, after all subscriptions. If the token is already cancelled, the task
            // is cancelled without DoStartJob running.
            _jobStarter = Task.Factory.StartNew(DoStartJob, _shutdownCancellationToken);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch exactly this type")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "StartJobTask", Justification = "It's method name")]
        protected override void Dispose(bool disposing)
        {
            // Only the first disposing call releases resources.
            if (disposing && !_disposed)
            {
                if (_jobStarter != null)
                {
                    try
                    {
                        // Blocks until the loop ends, which in normal operation happens only after
                        // the shutdown token is cancelled.
                        _jobStarter.Wait();
                    }
                    catch (Exception exception)
                    {
                        // For a task started with the token, cancellation reaches Wait as an
                        // AggregateException wrapping a TaskCanceledException. Any other
                        // exception, such as one raised by the loop body, is logged as an error.
                        if (exception as AggregateException != null && (exception as AggregateException).InnerException is TaskCanceledException)
                        {
                            _logger.Info("StartJobTask was canceled.");
                        }
                        else
                        {
                            _logger.ErrorException(exception, "StartJobTask has thrown an exception. That's OK if operation is canceled.");
                        }
                    }

                    _jobStarter.Dispose();
                    _jobStarter = null;
                }

                // Released only after the loop has stopped, so the loop never uses a disposed
                // collection.
                _agentIdsPendingReplication.Dispose();
                _agentIdsPendingReplication = null;

                _pendingQueue.Dispose();
                _pendingQueue = null;

                _disposed = true;
            }

            // The base class is disposed on every call, including repeated ones.
            base.Dispose(disposing);
        }

        #endregion

        #region Private Interface

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "we don't have time to do this for now")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DoStartJob", Justification = "It's method name")]
        private void DoStartJob()
        {
            try
            {
                while (true)
                {
                    // WaitAny returns 0 only when the token's handle is signalled; otherwise it
                    // times out after SchedulerWaitInterval. So a pass starts about once a second,
                    // and cancellation throws immediately.
                    if (WaitHandle.WaitAny(new[] {_shutdownCancellationToken.WaitHandle}, SchedulerWaitInterval) == 0)
                    {
                        _shutdownCancellationToken.ThrowIfCancellationRequested();
                    }

                    // An empty queue skips the schedule checks.
                    if (!_pendingQueue.Any())
                    {
                        continue;
                    }

                    // Local time, because IsTimePeriodSatisfied places the schedule windows on the
                    // local date.
                    var currentDate = DateTime.Now;

                    // Forced items ignore the schedule. OrderByDescending on a bool puts forced
                    // items first, and ThenBy then orders by Priority's value from low to high.
                    // Example: a forced item and an unforced item whose window is open lead to the
                    // forced item being handled first.
                    var availableToProcessItems = _pendingQueue
                                                  .FindAll(x => x.IsForced || IsScheduleSatisfied(x, currentDate))
                                                  .OrderByDescending(x => x.IsForced)
                                                  .ThenBy(x => x.Priority);

                    if (!availableToProcessItems.Any())
                    {
                        continue;
                    }

                    // Only one item is handled per pass, so ten eligible items need at least ten
                    // passes, or about ten seconds.
                    var firstItem = availableToProcessItems.First();
                    ProcessJobItem(firstItem);
                    // Removed whatever ProcessJobItem did: pushed a job, merged into one, or
                    // returned early because the agent could not replicate. An item dropped this
                    // way is not retried unless a new event queues it again.
                    _pendingQueue.Remove(firstItem);
                }
            }
            catch (Exception ex)
            {
                // Cancellation is logged here at debug level too. Rethrowing leaves the task
                // Canceled or Faulted, which Dispose then inspects.
                _logger.DebugException(ex, "DoStartJob has thrown an exception");
                throw;
            }
        }

        /// <summary>
        /// A slave core that is not known returns false, so an unforced item stays queued until the
        /// core appears. A policy with its scheduler disabled allows replication at any time.
        /// </summary>
        private bool IsScheduleSatisfied(AgentPendingQueueItem item, DateTime currentDate)
        {
            if (!_remoteCoresProvider.AllSlaveCores.TryGetValue(item.SlaveCoreId, out var remoteSlaveCore))
            {
                return false;
            }

            var schedule = remoteSlaveCore.RemoteSlaveCoreConfiguration.Policy;

            if (!schedule.IsSchedulerEnabled)
            {
                return true;
            }

            var replicationSchedule = schedule.Schedule;

            // && binds tighter than ||, so three windows are tested: the everyday window; a listed
            // weekend day inside the weekend window; or a listed weekday inside the weekday
            // window. Any one of them is enough.
            return replicationSchedule.EverydayEnabled && IsTimePeriodSatisfied(currentDate, replicationSchedule.EverydayDuration.StartTime, replicationSchedule.EverydayDuration.EndTime)
                   || replicationSchedule.WeekendsEnabled && replicationSchedule.WeekendDays.Contains(currentDate.DayOfWeek)
                   && IsTimePeriodSatisfied(currentDate, replicationSchedule.WeekendsDuration.StartTime, replicationSchedule.WeekendsDuration.EndTime) ||
                   replicationSchedule.WeekdaysEnabled && replicationSchedule.Weekdays.Contains(currentDate.DayOfWeek) &&
                   IsTimePeriodSatisfied(currentDate, replicationSchedule.WeekdaysDuration.StartTime, replicationSchedule.WeekdaysDuration.EndTime);
        }

        /// <summary>
        /// Only the time of day of startTime and endTime is used, after conversion to local time.
        /// Both are placed on the current local date, and both bounds are inclusive.
        /// </summary>
        private static bool IsTimePeriodSatisfied(DateTime localCurrentDateTime, DateTime startTime, DateTime endTime)
        {
            var currentDatePart = localCurrentDateTime.Date;

            var startTimePart = startTime.ToLocalTime().TimeOfDay;
            var endTimePart = endTime.ToLocalTime().TimeOfDay;

            var startTimeTotal = currentDatePart.Add(startTimePart);
            var endTimeTotal = currentDatePart.Add(endTimePart);

            //invert
            if (startTimeTotal > endTimeTotal)
            {
                // This is a window that crosses midnight. Example: start 22:00 and end 06:00. At
                // 23:30 the check 23:30 >= 22:00 passes; at 07:00 neither side holds, so the
                // result is false.
                return localCurrentDateTime <= endTimeTotal || localCurrentDateTime >= startTimeTotal;
            }
            else
            {
                // This is an ordinary window. Example: 09:00 to 17:00 accepts exactly 17:00 but
                // not 17:01. Equal start and end times match only that single minute instant.
                return localCurrentDateTime >= startTimeTotal && localCurrentDateTime <= endTimeTotal;
            }
        }

        private void ProcessJobItem(AgentPendingQueueItem item)
        {
            // Copies the current slave cores into a list so the checks below work on one snapshot.
            var allSlaveCores = _remoteCoresProvider.AllSlaveCores.Values.ToList();

            // No job is made when no slave cores exist at all, or when the target core does not
            // list this agent with replication currently available.
            if (!allSlaveCores.Any() || allSlaveCores.Any(slave => slave.Id == item.SlaveCoreId && !slave.ReplicatedAgents
                                                                                                         .ToList()
                                                                                                         .Any(agent => agent.Id == item.AgentId && agent.CurrentReplicationAvailability())))
            {
                return;
            }

            // If a queued or blocked job already exists for this agent and target, the item is folded into
            // it instead of starting a second job. Flags are only raised on that job, never
            // cleared.
            var replicationJob = _backgroundJobService.BackgroundJobsProvider.ActiveJobs.FirstOrDefault(x => !x.HasStarted
                                                                                                             && x.JobType == BackgroundJobType.Replication
                                                                                                             && x.Request.InvolvesAgentId(item.AgentId)
                                                                                                             && ((ReplicationJobRequest)x.Request).RemoteSlaveCoreId == item.SlaveCoreId);

            // The cast above assumes every job of type Replication carries a
            // ReplicationJobRequest.
            if (replicationJob != null)
            {
                if (item.IsForced)
                {
                    // Only the Force and ForceFixOrphans flags are carried into the waiting job;
                    // the item's stream count and forced volume image ids are not.
                    replicationJob.Request.Force = true;
                }

                if (item.ForceFixOrphans)
                {
                    var replicationRequest = (ReplicationJobRequest) replicationJob.Request;

                    if (!replicationRequest.ForceFixOrphans)
                    {
                        replicationRequest.ForceFixOrphans = true;
                    }
                }

                return;
            }

            // No waiting job matches this agent and core, so a new job request is built from the
            // item.
            AddJob(item);
        }

        private void AddPendingQueueItems(Guid agentId, ReplicationMode? allowedReplicationMode = null)
        {
            // An unknown agent id queues nothing.
            if (_agentsProvider.AllKnownAgents.TryGetValue(agentId, out IAgent agent))
            {
                AddPendingQueueItems(agent, allowedReplicationMode);

                // ParentAgentId is preferred over ParentClusterId, and Guid.Empty means the agent
                // has no parent. Example: a cluster node queues itself and then its cluster, each
                // once per interested slave core.
                var clusterId = agent.ParentAgentId != Guid.Empty
                    ? agent.ParentAgentId
                    : agent.ParentClusterId;

                if (clusterId != Guid.Empty && _agentsProvider.AllKnownAgents.TryGetValue(clusterId, out IAgent parentAgent))
                {
                    AddPendingQueueItems(parentAgent, allowedReplicationMode);
                }
            }
        }

        /// <summary>
        /// Adds one item per slave core whose replicated agents include this agent. When
        /// allowedReplicationMode is given, cores where that agent has a different mode are
        /// skipped.
        /// </summary>
        private void AddPendingQueueItems(IAgent agent, ReplicationMode? allowedReplicationMode = null)
        {
            var settings = agent.Configuration.ReplicationSettings.Get();

            var interestedSlaveCores = _remoteCoresProvider.AllSlaveCores.Values.Where(slave => slave.ReplicatedAgents.Any(replAgent => replAgent.Id == agent.Id));

            // The stream limit is read once from the current configuration and stored in each
            // item.
            var maxParallelStreams = _replicationService.ReadConfiguration().MaxParallelStreams;

            foreach (var interestedSlaveCore in interestedSlaveCores)
            {
                if (allowedReplicationMode != null)
                {
                    var determinedAgent = interestedSlaveCore.ReplicatedAgents.FirstOrDefault(x => x.Id == agent.Id);

                    if (determinedAgent != null && (determinedAgent.AgentInfoAndStatus.ReplicationMode != allowedReplicationMode))
                    {
                        continue;
                    }
                }

                // Items built with this constructor are never forced.
                var newItem = new AgentPendingQueueItem(settings.Priority, agent.Id, interestedSlaveCore.Id, maxParallelStreams);

                AddAgentToPendingQueue(newItem);
            }
        }

        private void AddAgentToPendingQueue(AgentPendingQueueItem pendingQueueItem)
        {
            // The write lock covers both Contains and Add, so two concurrent handlers cannot both
            // add equal items.
            using (_pendingQueue.LockForWrite())
            {
                if (!_pendingQueue.Contains(pendingQueueItem))
                {
                    _pendingQueue.Add(pendingQueueItem);
                    return;
                }

                // An existing entry is replaced only by a forced one. An unforced duplicate is
                // discarded, so routine triggers never downgrade a forced request.
                if (pendingQueueItem.IsForced)
                {
                    _pendingQueue.UpdateExistingItem(pendingQueueItem);
                }
            }
        }

        private void AddAgentToPendingQueue(IAgent agent, Guid slaveCoreId, bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds)
        {
            // Priority comes from the agent's current settings, not from the event.
            var priority = agent.Configuration.ReplicationSettings.Get().Priority;

            var agentId = agent.Id;

            var newItem = new AgentPendingQueueItem(priority, agentId, slaveCoreId, _replicationService.ReadConfiguration().MaxParallelStreams, 0, isForced, forceFixOrphans, forcedVolumeImageIds);

            AddAgentToPendingQueue(newItem);
        }

        private void ProtectedAgentChangedEventHandler(object sender, AgentEventArgs arguments)
        {
            if (arguments.Agent is IProtectedAgent protectedAgent)
            {
                AddPendingQueueItems(protectedAgent);
            }
        }

        private void ReplicateAgentEventsHandler(object sender, RemoteAgentReplicationEventArgs remoteAgentReplicationEventArgs)
        {
            if (_agentsProvider.AllKnownAgents.TryGetValue(remoteAgentReplicationEventArgs.Agent.Id, out IAgent agent))
            {
                // The target slave core is taken from the event's agent CoreId. Agents not known
                // locally are ignored.
                AddAgentToPendingQueue(agent, remoteAgentReplicationEventArgs.Agent.CoreId, remoteAgentReplicationEventArgs.IsForced, remoteAgentReplicationEventArgs.ForceFixOrphans, remoteAgentReplicationEventArgs.ForcedVolumeImageIds);
            }
        }

        private void NightlyJobsCompletedEventHandler(object sender, EventArgs e)
        {
            // The check outside the lock is only a shortcut. The drain and clear then run under
            // the write lock, so ids cannot be added between them.
            if (_agentIdsPendingReplication.Any())
            {
                using (_agentIdsPendingReplication.LockForWrite())
                {
                    // Each deferred id also queues its parent agent or cluster, as in any other
                    // AddPendingQueueItems call.
                    _agentIdsPendingReplication.ForEach(x => AddPendingQueueItems(x));
                    _agentIdsPendingReplication.Clear();
                }
            }
        }

        private void NightlyJobEventHandler(object sender, NightlyJobAgentEventArgs arguments)
        {
            var agent = arguments.Agent;

            // Events without an agent are ignored.
            if (agent == null)
            {
                return;
            }

            // A check run outside a nightly job queues the agent immediately. A nightly one is
            // recorded once per agent and waits for NightlyJobsCompleted.
            if (!arguments.IsNightlyJob)
            {
                AddPendingQueueItems(agent.Id);
            }
            else if (!_agentIdsPendingReplication.Contains(agent.Id))
            {
                using (_agentIdsPendingReplication.LockForWrite())
                {
                    _agentIdsPendingReplication.Add(agent.Id);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch exactly this type")]
        private void AddJob(AgentPendingQueueItem item)
        {
            try
            {
                // MaxTransferSpeed is read from the configuration when the job is pushed, while
                // MaxParallelStreams was fixed when the item was queued. Forced volume image ids
                // are copied into a new StringCollection, or left null.
                var request = new ReplicationJobRequest
                {
                    AgentIds = {item.AgentId},
                    RemoteSlaveCoreId = item.SlaveCoreId,
                    MaxParallelStreams = item.MaxParallelStreams,
                    MaxTransferSpeed = _replicationService.ReadConfiguration().MaxTransferSpeed,
                    ForceFixOrphans = item.ForceFixOrphans,
                    Force = item.IsForced,
                    ForcedVolumeImageIds = item.ForcedVolumeImageIds == null ? null : new StringCollection(item.ForcedVolumeImageIds.ToList())
                };

                _backgroundJobService.PushJobToStart(request);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The loop still removes the item, so a failed
                // push is not retried.
                _logger.ErrorException(ex, "Failed to start replication job for agent with id '{0}'", item.AgentId);
            }
        }

        private void ChangeAgentPendingItemsPriority(Guid agentId, AgentReplicationPriority newPriority)
        {
            // Holds the write lock so that no item is added or replaced while priorities change.
            using (_pendingQueue.LockForWrite())
            {
                var relatedItems = _pendingQueue
                    .Where(item => item.AgentId == agentId && item.Priority != newPriority);

                foreach (var item in relatedItems)
                {
                    // Only items whose priority actually differs are changed. The new order takes
                    // effect on the loop's next pass, because the loop sorts on every pass.
                    item.Priority = newPriority;
                    _pendingQueue.UpdateExistingItem(item);
                }
            }
        }

        private void RecoveryPointsDeleted(object obj, AgentRecoveryPointsDeletedEventArgs eventArgs)
        {
            // After recovery points are deleted, the agent is queued only for slave cores where it
            // replicates in Automatic mode.
            AddPendingQueueItems(eventArgs.AgentId, ReplicationMode.Automatic);
        }

        private void JobFinishedEventHandler(object sender, BackgroundJobEventArgs args)
        {
            // Only successful jobs count, and among those only rollup jobs. Each agent in the
            // rollup request is queued for its Automatic-mode slave cores.
            if (args.Info.Status == JobStatus.Succeeded)
            {
                if (!(sender is Implementation.Rollup.IRollupJob job))
                {
                    return;
                }

                foreach (var agentId in job.Request.AgentIds)
                {
                    AddPendingQueueItems(agentId, ReplicationMode.Automatic);
                }
            }
        }

        #endregion
    }
}
