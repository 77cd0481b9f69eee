using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// This job executed completion of dedup history merge.
    /// It involves an iterative approach to roll-up recovery points of the same area to a coarser granularity.
    /// </summary>
    /// <seealso cref="Replay.Core.Implementation.BackgroundJobs.ChildBackgroundJob" />
    /// <seealso cref="Replay.Core.Contracts.Replication.Jobs.IRemoteReplicationRollupJob" />
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.RemoteReplicationRollupJob, IsCancelable = true, JobKind = BackgroundJobKind.MainJob, JobProgressUnitName = "none")]
    public sealed class RemoteReplicationRollupJob : ChildBackgroundJob, IRemoteReplicationRollupJob
    {
        /// <summary>
        /// Work finished by the plans that have already completed.
        /// </summary>
        private ulong _totalWorkDone;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteReplicationRollupJob"/> class.
        /// </summary>
        /// <param name="request">The job request.</param>
        public RemoteReplicationRollupJob(RemoteReplicationRollupJobRequest request)
            : base(request)
        {
            Summary = request.Summary;
        }

        /// <summary>
        /// Gets the job request.
        /// </summary>
        /// <value>
        /// The job request.
        /// </value>
        public new RemoteReplicationRollupJobRequest Request
        {
            get { return (RemoteReplicationRollupJobRequest)base.Request; }
        }

        /// <summary>
        /// Gets or sets an object used to obtain a new <see cref="T:Replay.Core.Contracts.Rollup.ICellRollupExecutor" /> or <see cref="T:ICellRollupPlanner" />.
        /// </summary>
        /// <value>
        /// The <see cref="T:Replay.Core.Contracts.Rollup.IRollupFactory" /> object.
        /// </value>
        [ExternalDependency]
        public IRollupFactory RollupFactory { get; set; }

        /// <summary>
        /// Gets or sets an object that manages all known agents.
        /// </summary>
        /// <value>
        /// The agents provider.
        /// </value>
        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        /// <summary>
        /// Gets the action to execute when overriden in derived classes.
        /// </summary>
        /// <returns>
        /// An action to execute.
        /// </returns>
        protected override Action JobActionInternal
        {
            get { return DoJob; }
        }

        /// <summary>
        /// Updates the job request.
        /// </summary>
        /// <param name="request">The request.</param>
        public override void UpdateJobRequest(BackgroundJobRequest request)
        {
            // The request is checked before the cast below, so a request this job cannot accept
            // never reaches the cast or the cell update.
            VerifyJobCanUpdateRequest(request);
            var typedRequest = (RemoteReplicationRollupJobRequest)request;

            // Only the granularity cells are copied from the new request. Any other field of the
            // incoming request is ignored.
            Request.GranularityCells = typedRequest.GranularityCells;

            // Raised after the cells are replaced, so anything reacting to the change sees the new
            // periods.
            OnRequestChanged();
        }

        /// <summary>
        /// When overridden in derived classes executes additional job initialization.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // Do nothing
        }

        private void DoJob()
        {
            // The summary is taken once and shared by every plan. The agent id must be present in
            // AllKnownAgents, or the indexer fails before any planning starts.
            var summary = AgentsProvider.AllKnownAgents[Request.RemoteMasterAgent.Id].GetInfoSummary();
            ICellRollupExecutor executor = RollupFactory.CreateExecutor();
            ICellRollupPlanner planner = RollupFactory.CreatePlanner();

            // Preparing plans and evaluating total work

            var plans = Request.GranularityCells.Select(c => new {Cell = new GranularityCell{LowerBound = c.LowerBound, UpperBound = c.UpperBound},
                                                                  Operation = c.IsAdHoc ? RollupOperation.MaterializeReference : RollupOperation.Merge})
                                                .Select(bundle => planner.CreatePlan(summary, bundle.Cell, bundle.Operation, null))
                                                .ToArray();
            // All plans are built before any of them runs, so TotalWork is the sum of every plan's
            // bytes before the first progress report. Progress can then be read against a fixed
            // total.
            foreach (CellRollupPlan plan in plans)
            {
                TotalWork += plan.TotalBytesToDo;
            }

            // Executing rollup plans

            foreach (CellRollupPlan plan in plans)
            {
                // Plans run one after another with the same cancellation token. A cancelled or
                // failing plan stops the loop, and later plans never run.
                executor.DoCellRollup(plan, CancellationToken, ReportProgress);
                // Progress holds the overall total, so saving it here makes the next plan's
                // per-plan counts start from the work already finished. Without this, each plan
                // would restart the bar near zero.
                _totalWorkDone = Progress; // Remember the work we have already done so far for correct accounting across different plans
            }

            Logger.Debug("Remote rollup for agent with id '{0}' successfully finished.", Request.RemoteMasterAgent.Id);
        }

        private void ReportProgress(ulong workDone, string phase)
        {
            // The executor reports work done within the current plan only. For example, if earlier
            // plans finished 300 bytes and this plan reports 50, Progress becomes 350.
            Progress = _totalWorkDone + workDone;
            Phase = phase;
        }
    }
}
