/*
 * Connects transfer plans to the application scheduler and turns what the schedule fires into
 * queue and protection actions. Initialize attaches a handler for batched responses, then adds
 * plans for all protected agents. Regular plan subscriptions are kept per agent, and retry plan
 * subscriptions per agent and protection group, so they can be disposed when an agent is removed
 * or rescheduled. Fired responses are grouped by action type and pause state: paused groups resume
 * protection or raise skip events, and the others enqueue or deactivate transfers. Request plans
 * also record the next snapshot time in the agenda storage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Scheduling;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Core.Implementation.Transfer.Scheduling.Planning;
using Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    public sealed class TransferScheduler : BaseService, ITransferScheduler
    {
        private readonly IPlansFactory _plansFactory;
        private readonly ITransferQueueService _transferQueueService;
        private readonly IAgentsSnapshotsAgendaStorage _agendaStorage;
        private readonly IEventGenerator _eventGenerator;
        private readonly ITransferRequester _transferRequester;
        private readonly IAgentsProvider _agentsProvider;
        /// <summary>
        /// Per agent, the subscriptions returned by AddPlan for its regular plans; they are
        /// disposed when the agent is deleted or its plans are replaced.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, List<IDisposable>> _agentSubscriptions = new ConcurrentDictionary<Guid, List<IDisposable>>();
        /// <summary>
        /// Retry plan subscriptions keyed first by agent id, then by protection group id, so at
        /// most one retry subscription per group is tracked.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, IDisposable>> _retryingSubscriptions = new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, IDisposable>>();

        private ISchedule<ITransfersPlanInfo> _transferSchedule;

        public TransferScheduler(
            IPlansFactory plannersFactory,                        
            ITransferQueueService transferQueueService,          
            IAgentsSnapshotsAgendaStorage agendaStorage,
            IEventGenerator eventGenerator,
            IApplicationScheduler applicationScheduler,
            ITransferRequester transferRequester,
            IAgentsProvider agentsProvider)
        {
            _plansFactory = plannersFactory;
            _transferQueueService = transferQueueService;
            _agendaStorage = agendaStorage;
            _eventGenerator = eventGenerator;
            _transferRequester = transferRequester;
            _agentsProvider = agentsProvider;

            _transferSchedule = applicationScheduler.CreateSchedule<ITransfersPlanInfo>();
        }

        public override void Initialize()
        {
            base.Initialize();
            
            // Attaches the response handler before the plans below are added, so it is in place
            // when they first fire.
            _transferSchedule.MultiResponse.Subscribe(ProcessScheduleResponses);
            
             // Builds plans for every protected agent in one call; each pair maps an agent id to
             // its plans.
             _plansFactory.CreatePlansForProtectedAgents().ForEach(pair => AddAgentToScheduling(pair.Key, pair.Value));
        }

        public void AddAgentToScheduling(Guid agentId)
        {
            AddAgentToScheduling(agentId, _plansFactory.CreatePlansForAgentWithId(agentId));
        }

        /// <summary>
        /// Disposes both the agent's regular plan subscriptions and all of its retry subscriptions;
        /// an agent with neither is ignored.
        /// </summary>
        public void DeleteAgentFromScheduling(Guid agentId)
        {
            List<IDisposable> subscriptions;

            if (_agentSubscriptions.TryRemove(agentId, out subscriptions))
            {
                subscriptions.ForEach(s => s.Dispose());
            }

            ConcurrentDictionary<Guid, IDisposable> agentSubscriptions;
            if (_retryingSubscriptions.TryRemove(agentId, out agentSubscriptions))
            {
                agentSubscriptions.ForEach(s => s.Value.Dispose());
            }
        }

        /// <summary>
        /// Rebuilds the agent's plans from its current configuration by full removal and re-add,
        /// which also ends any running retry plans.
        /// </summary>
        public void ChangeAgentScheduling(Guid agentId)
        {
            DeleteAgentFromScheduling(agentId);
            AddAgentToScheduling(agentId);
        }

        public void StartRetrying(TransferRequest request)
        {
            var agent = _agentsProvider.ProtectedAgents[request.AgentId];

            // The retry count comes from the queue service default when UseDefaultMaxRetries is
            // set, otherwise from the agent's own transfer settings.
            var maxRetries = agent.Configuration.OfTransfer.Get().UseDefaultMaxRetries
                ? (int)_transferQueueService.MaxRetries
                : agent.Configuration.OfTransfer.Get().MaxRetries;

            // Hyper-V agents using crash-consistent snapshots get one extra retry, so a limit of 3
            // becomes 4.
            if (agent.AgentType == AgentType.HyperVAgent && agent.Configuration.HyperVVirtualMachineProtectionSettings != null 
                && agent.Configuration.HyperVVirtualMachineProtectionSettings.Get().HyperVSnapshotConfiguration == Common.Contracts.Virtualization.HyperV.HyperVSnapshotConfiguration.CrashConsistentSnapshot)
            {
                maxRetries++;
            }

            var plan = _plansFactory.CreateRetryingPlan(request, maxRetries);

            // Added without an observer, so retry plans do not update the snapshot agenda.
            var subscription = _transferSchedule.AddPlan(plan, plan.Info);

            // Creates the agent's group map on first use. If the group already holds a retry
            // subscription, TryAdd keeps the existing one.
            _retryingSubscriptions.AddOrUpdate(request.AgentId,
                _ =>
                {
                    var agentSubscriptions = new ConcurrentDictionary<Guid, IDisposable>();
                    agentSubscriptions.TryAdd(request.ProtectionGroupId, subscription);

                    return agentSubscriptions;
                },
                (_, agentSubscriptions) =>
                {
                    agentSubscriptions.TryAdd(request.ProtectionGroupId, subscription);
                    return agentSubscriptions;
                });
        }

        public void StopRetrying(TransferRequest request)
        {
            IDisposable subscription;
            // GetOrAdd leaves an empty map for an agent with no retries, so stopping when nothing
            // was started just finds no entry.
            var agentSubscriptions = _retryingSubscriptions.GetOrAdd(request.AgentId, _ => new ConcurrentDictionary<Guid, IDisposable>());

            if (agentSubscriptions.TryRemove(request.ProtectionGroupId, out subscription))
            {
                subscription.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The schedule is disposed once and set to null, so a repeated Dispose skips it.
            if (_transferSchedule != null)
            {
                _transferSchedule.Dispose();
                _transferSchedule = null;
            }
        }

        private void ProcessScheduleResponses(IEnumerable<IScheduleResponse<ITransfersPlanInfo>> responses)
        {
            // Groups the batch by action type and pause flag and handles the groups in ActionType
            // enum order; each request is cloned before being passed on.
            foreach (var group in responses.GroupBy(response => new { response.UserData.ActionType, response.UserData.IsPaused }).OrderBy(x => x.Key.ActionType))
            {
                // For paused plans, Resume groups restart protection and Request groups only raise
                // one skip event per agent; other action types do nothing.
                if (group.Key.IsPaused)
                {
                    switch (group.Key.ActionType)
                    {
                        case ActionType.Resume:
                            _transferRequester.ResumeProtection(group.Select(x => x.UserData.Request.Clone()));
                            break;

                        case ActionType.Request:
                            group.Select(x => x.UserData.Request).ForEach(r => GenerateScheduledTransferSkipByPauseEvent(r.AgentId));
                            break;
                    }

                    continue;
                }

                // Unpaused Request groups enqueue transfers and Deactivate groups deactivate
                // scheduled ones; Resume groups are not acted on here.
                switch (group.Key.ActionType)
                {
                    case ActionType.Request:
                        _transferQueueService.EnqueueTransfers(group.Select(x => x.UserData.Request.Clone()));
                        break;

                    case ActionType.Deactivate:
                        _transferQueueService.DeactivateScheduledTransfers(group.Select(x => x.UserData.Request.Clone()));
                        break;
                }
            }
        }

        private void AddAgentToScheduling(Guid agentId, IEnumerable<ITransfersPlan> plans)
        {
            // This is a lazy query, so plans reach the schedule only when a List is built from it
            // inside AddOrUpdate. For an agent already present, the old subscriptions are disposed
            // first and then the new plans are added. Only Request plans get the agenda observer.
            var subscriptions = plans.Select(plan => plan.Info.ActionType == ActionType.Request
                                                         ? _transferSchedule.AddPlan(plan, plan.Info, CreateRequestObserver(plan.Info.Request))
                                                         : _transferSchedule.AddPlan(plan, plan.Info));

            _agentSubscriptions.AddOrUpdate(agentId,
                _ => new List<IDisposable>(subscriptions),
                (_, list) =>
                {
                    list.ForEach(x => x.Dispose());

                    return new List<IDisposable>(subscriptions);
                });
        }

        private IObserver<IScheduleResponse<ITransfersPlanInfo>> CreateRequestObserver(TransferRequest request)
        {
                // Each response that carries a next planned time records it as the group's next
                // snapshot time. An error or completion of the plan deletes that entry.
                Action<IScheduleResponse<ITransfersPlanInfo>> observerOnNext = response =>
                    {
                        if (response.NextPlannedTime.HasValue)
                        {
                            _agendaStorage.AddOrUpdateNextSnapshotTime(request.AgentId, request.ProtectionGroupId, response.NextPlannedTime.Value);
                        }
                    };

                return Observer.Create(
                    observerOnNext,
                    error => _agendaStorage.DeleteNextSnapshotTime(request.AgentId, request.ProtectionGroupId),
                    () => _agendaStorage.DeleteNextSnapshotTime(request.AgentId, request.ProtectionGroupId)
                );
        }

        private void GenerateScheduledTransferSkipByPauseEvent(Guid agentId)
        {
            // Raises a skip event naming a single agent; ProcessScheduleResponses calls this once
            // per skipped request.
            _eventGenerator.GenerateEvent<ScheduledTransferSkipByPauseEvent, TransferEventDetailsInfo>(new TransferEventDetailsInfo()
                                                                             {                                                                                 
                                                                                 AgentIds = new AgentIdsCollection(){agentId}.AsEnumerable()
                                                                             });
        }
    }
}
