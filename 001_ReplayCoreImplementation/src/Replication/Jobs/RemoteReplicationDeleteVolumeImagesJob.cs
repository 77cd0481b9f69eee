/*
 * Deletes a set of replicated volume images for one agent as a cancelable child background job
 * that reports progress in bytes. InitializeJobInternal must run before DoJob, because it creates
 * the rollup executor and planner from the injected factory. DoJob resolves the agent, turns the
 * requested image ids into a delete rollup plan, and passes the plan to DeleteVolumeImagesChains.
 * That method runs the executor, whose progress callback feeds ReportProgress. UpdateJobRequest
 * can swap in new agent and image ids before the job runs.
 */
namespace Replay.Core.Implementation.Replication.Jobs
{
    #region

    using System;
    using System.Linq;
    using System.Threading;
    using System.Diagnostics.CodeAnalysis;

    using Contracts.Agents;
    using Contracts.Replication;
    using Contracts.BackgroundJobs;
    using Contracts.Replication.Jobs;
    using Contracts.Utilities;
    using Contracts.Rollup;
    using Implementation.RecoveryPoints;
    using Implementation.BackgroundJobs;

    using Replay.Localization.Base.Contracts;

    #endregion

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.RemoteReplicationDeleteVolumeImagesJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class RemoteReplicationDeleteVolumeImagesJob : ChildBackgroundJob, IRemoteReplicationDeleteVolumeImagesJob
    {
        #region Fields
        /// <summary>
        /// Both fields stay null until InitializeJobInternal runs.
        /// </summary>
        private ICellRollupExecutor _cellRollupExecutor;
        private ICellRollupPlanner _planner;
        #endregion

        #region Ctors

        public RemoteReplicationDeleteVolumeImagesJob(RemoteReplicationDeleteVolumeImagesJobRequest request) : base(request)
        {
        }
        #endregion Ctors

        #region Properties

        /// <summary>
        /// Hides the base property with a typed view, so a base request of any other type throws
        /// InvalidCastException on access.
        /// </summary>
        public new RemoteReplicationDeleteVolumeImagesJobRequest Request
        {
            get { return (RemoteReplicationDeleteVolumeImagesJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IRollupFactory CellRollupExecutorFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        protected override Action JobActionInternal
        {
            [SuppressMessage("Microsoft.Design", "MVP0008:NoImplicitConversionToDelegate")]
            get { return DoJob; }
        }
        #endregion Properties

        #region Methods - Job

        /// <summary>
        /// Only AgentIds and VolumeImageIdsToDelete are copied from the new request, and only after
        /// the base check passes. OnRequestChanged is then raised once.
        /// </summary>
        public override void UpdateJobRequest(BackgroundJobRequest request)
        {
            VerifyJobCanUpdateRequest(request);

            var remReplRequest = (RemoteReplicationDeleteVolumeImagesJobRequest)request;

            Request.AgentIds = (remReplRequest).AgentIds;
            Request.VolumeImageIdsToDelete = remReplRequest.VolumeImageIdsToDelete;

            OnRequestChanged();
        }

        protected override void InitializeJobInternal()
        {
            _cellRollupExecutor = CellRollupExecutorFactory.CreateExecutor();
            _planner = CellRollupExecutorFactory.CreatePlanner();
            Summary = Request.Summary;
        }

        #endregion Methods - Job

        #region Methods - Private

        private void DoJob()
        {
            // A non-empty AgentIds must hold exactly one id, or Single throws. When it is null or
            // empty, the id comes from the parent job, which must be an IRemoteReplicationJob or
            // the cast throws.
            var agentId = Request.AgentIds != null && Request.AgentIds.Any()
                          ? Request.AgentIds.Single()
                          : ((IRemoteReplicationJob)ParentJob).AgentId;

            // With no image ids, or an agent missing from AllKnownAgents, nothing is deleted, yet
            // the finish message below is still logged.
            if (Request.VolumeImageIdsToDelete != null && Request.VolumeImageIdsToDelete.Any()
                && AgentsProvider.AllKnownAgents.TryGetValue(agentId, out var agent))
            {
                Logger.Debug("Start delete volume image ids:\n{0}", string.Join("\n", Request.VolumeImageIdsToDelete));

                var agentInfoSummary = agent.GetInfoSummary();
                // Each image id is rewritten with the agent id and the agent's repository id
                // before planning a Delete operation.
                var plan = _planner.CreatePlan(agentInfoSummary, null,RollupOperation.Delete,
                    Request.VolumeImageIdsToDelete.Select(vi => VolumeImageIdGenerator.ConvertTo60XFormat(vi, agentId, agent.Repository.Id)));

                DeleteVolumeImagesChains(CancellationToken, plan);
            }

            Logger.Debug("Remote volume images deletion for agent with id '{0}' successfully finished.", Request.RemoteMasterAgent.Id);
        }

        private void DeleteVolumeImagesChains(CancellationToken cancellationToken, CellRollupPlan plan)
        {
            var agentDisplayName = plan.AgentInfoSummary.DisplayName;

            Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.SynchronizingRecoveryPoints, agentDisplayName);
            Phase = RecoveryPointsLocalization.DeletingRecoveryPoints;

            // The total is captured once, so every callback reports against the plan's byte total.
            var totalWork = plan.TotalBytesToDo;

            TotalWork = plan.TotalBytesToDo;
            // The callback's second argument is ignored.
            _cellRollupExecutor.DoCellRollup(plan, cancellationToken, (progressDone, _) => ReportProgress(progressDone, totalWork));
        }

        /// <summary>
        /// TotalWork is set again on each report, together with the bytes done so far.
        /// </summary>
        private void ReportProgress(ulong progressDone, ulong totalToDo)
        {
            TotalWork = totalToDo;
            Progress = progressDone;
        }

        #endregion Methods - Private
    }
}
