/*
 * Connects agent lifecycle events, transfer queue outcomes and forced transfer requests to the
 * transfer scheduler, with all handlers attached in Initialize. Protection and transfer-priority
 * changes on a protected agent reschedule that agent. Deleting an agent removes it from
 * scheduling, and adding an agent schedules and subscribes it only when it is in the
 * protected-agents map. When a queue entry ends, a failed non-retry request starts retrying, after
 * its completed volumes are recorded, unless the error is repository unavailability or a full
 * dedupe volume. A processed or cancelled retry, or a forced request, stops retrying.
 */
namespace Replay.Core.Implementation.Transfer
{
    using System;
    using System.Linq;

    using Replay.Common.Contracts.Exceptions;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.Repositories.Exceptions;
    using Replay.Core.Contracts.Transfer;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.Transfer.Queuing.Contracts;
    using Replay.Core.Implementation.Transfer.Scheduling;
    using Replay.ServiceHost.Implementation.Services;

    public class TransfersCommunicator : BaseService, ITransfersCommunicator
    {
        private readonly ITransferScheduler _scheduler;
        private readonly ITransferQueueService _queueService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly ITransferRequester _requester;
        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;

        public TransfersCommunicator(
            ITransferScheduler transferScheduler,
            ITransferQueueService transferQueueServiceService,
            ITransferRequester transferRequester,
            IAgentsProvider agentsProvider,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IBackgroundJobsOrganizer backgroundJobsOrganizer)
        {
            this._scheduler = transferScheduler;
            this._queueService = transferQueueServiceService;
            this._requester = transferRequester;
            this._agentsProvider = agentsProvider;
            this._agentsServiceEventsProvider = agentsServiceEventsProvider;
            this._backgroundJobsOrganizer = backgroundJobsOrganizer;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Appeared after migration to latest CA")]
        public override void Initialize()
        {
            base.Initialize();

            // Protection is checked when the event fires, by key lookup in ProtectedAgents, so
            // added agents that are not in the map are ignored.
            Action<Guid, Action> ifProtectedDo = (agentId, action) =>
                {
                    if (this._agentsProvider.ProtectedAgents.ContainsKey(agentId))
                    {
                        action();
                    }
                };

            // The handlers are anonymous lambdas with no kept reference, so they cannot be
            // detached later. Subscribing the same agent twice makes every change reschedule it
            // twice.
            Action<IAgent> subscribeToProtectionChanged = (agent) =>
                {
                    agent.Configuration.OfProtection.ProtectionChanged += (_, args) => this._scheduler.ChangeAgentScheduling(args.Agent.Id);
                    agent.Configuration.OfTransfer.TransferPriorityChanged += (_, args) => this._scheduler.ChangeAgentScheduling(args.Agent.Id);
                };

            // This only covers agents protected at startup. Agents added later are subscribed
            // through the AgentAdded handler below.
            foreach (var agent in this._agentsProvider.ProtectedAgents.Values)
            {
                subscribeToProtectionChanged(agent);
            }

            this._agentsServiceEventsProvider.AgentDeleted += (_, args) => this._scheduler.DeleteAgentFromScheduling(args.Agent.Id);
            this._agentsServiceEventsProvider.AgentAdded += (_, args) => ifProtectedDo(
                args.Agent.Id,
                () => this._scheduler.AddAgentToScheduling(args.Agent.Id));
            // This is a separate AgentAdded handler from the scheduling one, and each does its own
            // protection check.
            this._agentsServiceEventsProvider.AgentAdded += (_, args) => ifProtectedDo(
                args.Agent.Id,
                () => subscribeToProtectionChanged(args.Agent));

            this._queueService.EntryEnded += (_, entry) =>
                {
                    var transferQueueEntry = entry.Value;

                    // A retry request that fails again matches neither branch, so its retrying is
                    // left running.
                    if (entry.Value.Status == TransferQueueEntryStatus.Failed
                        && !entry.Value.Request.IsRetry)
                    {
                        var lastError = entry.Value.LastError;

                        // For these two errors the handler returns before recording volumes or
                        // starting a retry.
                        if (lastError is RepositoryUnavailableException
                            || IsDvmVolumeFullError(lastError))
                        {
                            return;
                        }

                        // The volumes are written into the same Request object that is passed to
                        // StartRetrying, so the retry carries the list of already transferred
                        // volumes.
                        FillTransferredVolumes(transferQueueEntry);

                        this._scheduler.StartRetrying(entry.Value.Request);
                    }
                    else if ((entry.Value.Status == TransferQueueEntryStatus.Processed
                              || entry.Value.Status == TransferQueueEntryStatus.Cancelled)
                             && entry.Value.Request.IsRetry)
                    {
                        this._scheduler.StopRetrying(entry.Value.Request);
                    }
                };

            this._requester.Forcing +=
                (_, request) => _scheduler.StopRetrying(request.Value);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private static bool IsDvmVolumeFullError(Exception e)
        {
            if (e == null)
            {
                return false;
            }

            // Only the first DedupeVolumeManagerException found by Flatten is checked. HasFlag is
            // true whenever the Full bit is set, even if other result bits are set as well.
            var dvmEx = e
                .Flatten()
                .OfType<DedupeVolumeManagerException>()
                .FirstOrDefault();

            return dvmEx != null && dvmEx.ResultCodes.HasFlag(ResultCodes.Full);
        }

        private void FillTransferredVolumes(ITransferQueueEntry entry)
        {
            // Entries without transfer job info have no child jobs to collect volumes from.
            var jobInfo = entry.ExtractInfo().TransferJobInfo;

            if (jobInfo == null)
            {
                return;
            }

            var jobInfoO = this._backgroundJobsOrganizer.GetInfoById(jobInfo.Id, false);
            // The query is lazy and runs in the foreach. Cast throws InvalidCastException if a
            // completed child request is not a VolumeTransferJobRequest.
            var volumes = jobInfoO
                .ChildJobsInfo
                .Where(job => job.Status == Replay.Reporting.Contracts.JobStatus.Completed)
                .Select(x => x.Request)
                .Cast<VolumeTransferJobRequest>()
                .Select(x => x.VolumeName);

            foreach (var volume in volumes)
            {
                // The Contains check keeps names unique. For example, with existing {C:} and
                // completed children C: and D:, only D: is added.
                if (!entry.Request.TransferredVolumes.Contains(volume))
                {
                    entry.Request.TransferredVolumes.Add(volume);
                }
            }
        }
    }
}
