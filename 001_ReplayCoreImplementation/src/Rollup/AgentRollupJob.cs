/*
 * Rolls up one agent's recovery points as a cancelable child background job. On first use it
 * lazily builds granularity cells, spanning the agent's oldest to newest recovery point timestamps
 * under the request's retention policy, and then an agent plan with one cell plan per cell. A run
 * checks that the repository is present and active, registers (or waits for) the volume image ids
 * inside the cells' span, and hands each cell plan to the executor in plan order. Overall progress
 * is the work of finished cells plus the current cell's reported work, capped at the total work.
 * The planner and calculator created in InitializeJobInternal must exist before the plan's
 * delegates run, because those delegates call them.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.GlobalSync;
using Replay.Reporting.Contracts;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Rollup.ImplementationDependent;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// Job for rolling up a small portion of recovery points from multiple agents per run
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.AgentRollupJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    public sealed class AgentRollupJob : ChildBackgroundJob, IAgentRollupJob
    {
        #region Private Fields

        /// <summary>
        /// Summary taken once at construction; its Id feeds every recovery point and seed drive
        /// query, and its names feed the logs.
        /// </summary>
        private readonly AgentInfoSummary _agent;
        /// <summary>
        /// Built on first read of Cells, so no recovery point query runs before then; Lazy caches
        /// the result, and with its default mode a failure while building is cached and rethrown on
        /// later reads.
        /// </summary>
        private readonly Lazy<ICollection<GranularityCell>> _cells;
        /// <summary>
        /// Holds null when the agent has no recovery points, and both CalculateTotalWork and
        /// DoAgentRollup test for that.
        /// </summary>
        private readonly Lazy<AgentRollupPlan> _plan;
        /// <summary>
        /// Set only by InitializeJobInternal and null before it, as are the planner and calculator
        /// below.
        /// </summary>
        private ICellRollupExecutor _cellRollupExecutor;
        private ICellRollupPlanner _planner;
        private IRollupCellCalculator _calculator;
        /// <summary>
        /// Work last reported by the current cell's callback, reset to zero before each cell.
        /// </summary>
        private long _cellWorkDone;
        /// <summary>
        /// Sum of the work of the cells already done; with finished cells at 100 and 250 and the
        /// current cell at 40, the progress shown is 390.
        /// </summary>
        private long _previousCellsWorkDone;

        #endregion

        #region Public Members
        /// <summary>
        /// Creates an instance of AgentRollupJob.
        /// </summary>
        /// <param name="request">Request to roll up an agent's recovery points</param>
        public AgentRollupJob(AgentRollupJobRequest request)
            : base(request)
        {
            _agent = Request.Agent.GetInfoSummary();
            _cells = new Lazy<ICollection<GranularityCell>>(GenerateGranularityCellsForRollup);
            _plan = new Lazy<AgentRollupPlan>(GeneratePlan);
        }

        /// <summary>
        /// Request to roll up the agent.
        /// </summary>
        public new AgentRollupJobRequest Request
        {
            get
            {
                // The cast holds because the constructor accepts only an AgentRollupJobRequest.
                return (AgentRollupJobRequest)base.Request;
            }
        }

        /// <summary>
        /// Gets or sets the rollup factory.
        /// </summary>
        /// <value>
        /// The rollup factory.
        /// </value>
        [ExternalDependency]
        public IRollupFactory RollupFactory { get; set; }

        /// <summary>
        /// Gets or sets the recovery points provider.
        /// </summary>
        /// <value>
        /// The recovery points provider.
        /// </value>
        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        /// <summary>
        /// Gets or sets the seed drives service.
        /// </summary>
        /// <value>
        /// The seed drives service.
        /// </value>
        [ExternalDependency]
        public ISeedDriveService SeedDriveService { get; set; }

        /// <summary>
        /// Gets or sets the recovery points timeline helper.
        /// </summary>
        /// <value>
        /// The recovery points timeline helper.
        /// </value>
        [ExternalDependency]
        public IRecoveryPointsTimelineHelper RecoveryPointsTimelineHelper { get; set; }

        /// <summary>
        /// Gets or sets the rollup logger.
        /// </summary>
        /// <value>
        /// The rollup logger.
        /// </value>
        [ExternalDependency]
        public IRollupLogger RollupLogger { get; set; }

        /// <summary>
        /// Gets or sets the registry of used volume image ids.
        /// </summary>
        /// <value>
        /// The registry of used volume image ids.
        /// </value>
        [ExternalDependency]
        public IUsedVolumeImageIdsRegistry UsedVolumeImageIdsRegistry { get; set; }

        /// <summary>
        /// Gets reporting component for the job
        /// </summary>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            // A new reporting component is built on every read of this property.
            get { return ReportingComponentsFactory.CreateAgentRollupJobReportingComponent(this); }
        }

        /// <summary>
        /// Gets an action to be invoked during the job.
        /// </summary>
        protected override Action JobActionInternal
        {
            get { return RollupTask; }
        }
        #endregion

        private IEnumerable<GranularityCell> Cells
        {
            get { return _cells.Value; }
        }

        private AgentRollupPlan AgentPlan
        {
            get { return _plan.Value; }
        }

        #region ChildBackgroundJob Overrides

        /// <summary>
        /// Calculates total work for this job
        /// </summary>
        /// <returns>Returns total work to do to fulfill the job</returns>
        public ulong CalculateTotalWork()
        {
            // Reading AgentPlan here forces the cells and the plan to be built, so the
            // initialization order above applies; an agent with no recovery points gets a total of
            // zero.
            TotalWork = AgentPlan == null ? 0UL : AgentPlan.TotalBytesToShow;
            return TotalWork;
        }

        /// <summary>
        /// Initializes specific data for the rollup job
        /// </summary>
        protected override void InitializeJobInternal()
        {
            // These must be created before the first read of AgentPlan's delegates, since the cell
            // plan maker and the estimator capture _planner and _calculator.
            _cellRollupExecutor = RollupFactory.CreateExecutor();
            _planner = RollupFactory.CreatePlanner();
            _calculator = RollupFactory.CreateCalculator();

            Summary = SafeFormatter.Format(
                RollupLocalization.Culture, RollupLocalization.RollingUpRecoveryPointsForAgent, Request.Agent.DisplayName);
        }

        /// <summary>
        /// Performs callback for progress and phase change.
        /// </summary>
        private void ProgressCallbackHandler(ulong progressDone, string phase)
        {
            // Clamps progress, so a report of 1200 with a total of 1000 shows 1000.
            Progress = Math.Min(progressDone, TotalWork);
            Phase = phase;
        }

        private void RollupTask()
        {
            try
            {
                // Stops before the repository check or any planning when cancellation is already
                // requested.
                CancellationToken.ThrowIfCancellationRequested();

                DoAgentRollup();
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is logged as a warning only and rethrown unchanged.
                Logger.WarnException(
                    ex, 
                    "Rollup job for agent '{0}' with ID '{1}' was canceled.", 
                    Request.Agent.DisplayName, 
                    Request.Agent.Id);

                // re-throw exception
                throw;
            }
            catch (AggregateException ex)
            {
                // Child task failures arrive wrapped. If every flattened inner exception is a
                // cancellation, the run is treated as canceled; All is also true for an empty
                // list.
                if (ex.Flatten().InnerExceptions.All(x => x is OperationCanceledException))
                {
                    Logger.Debug(
                        "Rollup job for agent '{0}' with ID '{1}': child tasks were canceled.",
                        Request.Agent.DisplayName,
                        Request.Agent.Id);

                    // rethrow
                    throw;
                }
                else
                {
                    // Any other inner failure marks the job CompletedWithErrors before the same
                    // exception is rethrown.
                    Logger.DebugException(
                        ex, 
                        "Rollup job for agent '{0}' with ID '{1}': some of child tasks failed.", 
                        Request.Agent.DisplayName, 
                        Request.Agent.Id);

                    // Change status
                    Status = JobStatus.CompletedWithErrors;

                    // Rethrow the same exception
                    throw;
                }
            }
            catch (Exception e)
            {
                // Log an exception 
                Logger.ErrorException(
                    e, 
                    "Rollup job for agent '{0}' with ID '{1}' have failed.", 
                    Request.Agent.DisplayName, 
                    Request.Agent.Id);

                // re-throw exception
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Generates Cells for upper bound of timeline 
        /// </summary>
        private ICollection<GranularityCell> GenerateGranularityCellsForRollup()
        {
            // Get the upper and lower bound for the calculation
            var rPoints = RecoveryPointsProvider.QueryRecoveryPoints(_agent.Id, false, false);
            // Max and Min need at least one recovery point. GeneratePlan checks that the agent has
            // some before Cells is first read on its path.
            var highestTimestamp = rPoints.Values.Max(y => y.UtcCreateTimestamp);
            var lowestTimestamp = rPoints.Values.Min(y => y.UtcCreateTimestamp);

            // The rest of this class treats the first cell's upper bound and the last cell's lower
            // bound as the outer limits of the whole span.
            return RecoveryPointsTimelineHelper.GetGranularityCellsForRollup(highestTimestamp, lowestTimestamp, Request.RetentionPolicy);
        }

        private AgentRollupPlan GeneratePlan()
        {
            // Returning null here leaves AgentPlan null, which makes the total work zero and lets
            // DoAgentRollup return early.
            if (!RecoveryPointsProvider.AgentHasRecoveryPoints(_agent.Id))
            {
                Logger.Debug("There are no recovery points on agent '{0}'", _agent.NameForLog);
                return null;
            }

            // Outstanding seed drives are synced before any cell plan is made.
            SyncSeedDrives();
            Func<GranularityCell, CellRollupPlan> cellPlanMaker = 
                cell =>
                {
                    // Only the cell equal to Cells.Last() gets the operation that also merges.
                    // Every other cell is rolled up without merging.
                    var operation = (cell == Cells.Last())
                                        ? RollupOperation.RollupAndMergeVhdMethodBasedVolumeImages
                                        : RollupOperation.RollupVhdMethodBasedVolumeImages;

                    return _planner.CreatePlan(_agent, cell, operation);
                };

            // The estimator builds its own plan with the same operation choice and asks the
            // calculator for its byte count; its agent argument is ignored in favour of _agent.
            Func<GranularityCell, AgentInfoSummary, ulong> totalBytesToDoEstimator = (cell, agent) => _calculator.GetTotalBytesToDo(_planner.CreatePlan(_agent, cell, cell == Cells.Last()
                                                                                                             ? RollupOperation.RollupAndMergeVhdMethodBasedVolumeImages
                                                                                                             : RollupOperation.RollupVhdMethodBasedVolumeImages));

            // The plan receives the cells and both delegates, so its cell plans and byte estimates
            // are produced by the planner and calculator above.
            return new AgentRollupPlan(Cells, _agent, cellPlanMaker, totalBytesToDoEstimator);
        }

        /// <summary>
        /// Performing an agent rollup, i.e. planing and performing of a cell rollup for each cell.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Repository is not applied now.</exception>
        /// <exception cref="System.ArgumentException">Invalid retention policy.</exception>
        /// <exception cref="System.AggregateException">One or several internal tasks are failed.</exception>
        /// <exception cref="System.OperationCanceledException">This task was cancelled.</exception>
        private void DoAgentRollup()
        {
            // Runs before the plan is read, so a missing or inactive repository fails the job even
            // for an agent with no recovery points.
            VerifyRepositoryStatus();

            Logger.Debug("Starting rollup for agent '{0}'", _agent.NameForLog);

            if (AgentPlan == null)
            {
                Logger.Debug("There are no recovery points on agent '{0}'", _agent.NameForLog);
                return;
            }

            try
            {
                LogRollupStarted();

                Rollup();

                LogRollupFinished();
            }
            finally
            {
                // This runs on failure too. If no cell reported any work, the total is reset to
                // zero; the final report then sets progress equal to the total and clears the
                // phase.
                if (_previousCellsWorkDone == 0)
                    TotalWork = 0UL;
                // Cleared so a later run starts counting from zero.
                _cellWorkDone = 0;
                _previousCellsWorkDone = 0;

                ProgressCallbackHandler(TotalWork, string.Empty);
            }
        }

        private void Rollup()
        {
            // The disposer is null when there are no cells, and using skips disposal then.
            // Otherwise it is disposed on exit, including when a cell throws or is canceled.
            using (var usedVolumesDisposer = RegisterUsedVolumeImageIds())
            {
                _previousCellsWorkDone = 0;

                foreach (var cellPlan in AgentPlan.CellPlans)
                {
                    _cellWorkDone = 0;
                    Action<ulong, string> cellCallback =
                        (cellWorkDone, phase) =>
                        {
                            // The cell callback carries the work done within the current cell, so
                            // it replaces _cellWorkDone rather than adding to it.
                            _cellWorkDone = (long)cellWorkDone;
                            ProgressCallbackHandler((ulong)(_previousCellsWorkDone + _cellWorkDone), phase);
                        };

                    // Before each cell runs, ids from that cell's volume images that are neither
                    // deleted nor merged are unregistered.
                    UnregisterNotUsedVolumeImageIds(cellPlan, usedVolumesDisposer);

                    // Runs synchronously with the job's cancellation token; cancellation or child
                    // task failures surface through RollupTask's handlers.
                    _cellRollupExecutor.DoCellRollup(cellPlan, CancellationToken, cellCallback);

                    // Adds the cell's last reported value; a cell that never calls back adds zero.
                    _previousCellsWorkDone += _cellWorkDone;
                }
            }
        }

        private void LogRollupStarted()
        {
            // Written to the dedicated rollup log, separate from the job logger.
            RollupLogger.Debug("=======================================ROLLUP STARTED=======================================\r\n" +
                                "Agent:{0}", _agent.DisplayName);
            RollupLogger.Debug("Retention policy is next:\r\n{0}", Request.RetentionPolicy);
        }
        
        private void LogRollupFinished()
        {
            RollupLogger.Debug("===================================ROLLUP COMPLETED=====================================\r\n" +
                                "Agent:{0}", _agent.DisplayName);
        }

        /// <summary>
        /// Verify repository availability and also repository status.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Repository is missing or not applied now.</exception>
        private void VerifyRepositoryStatus()
        {
            var agent = this.Request.Agent;

            // A missing repository fails with a message naming the agent.
            if (agent.Repository == null)
            {
                var message = SafeFormatter.Format(RollupLocalization.Culture, RollupLocalization.AgentRepositoryNotReachable, agent.DisplayName);
                throw new InvalidOperationException(message);
            }

            // Any status other than Active fails before the file system check below.
            if (agent.Repository.Status != RepositoryStatus.Active)
                throw new InvalidOperationException(RollupLocalization.RepositoryIsNotMounted);
            
            // The repository's own check of its recovery point file system is the last step of
            // verification.
            agent.Repository.VerifyRecoveryPointsFileSystem();
        }

        /// <summary>
        /// Registers used volumes for blocking.
        /// </summary>
        /// <returns>Registered volumes.</returns>
        private IUsedVolumeImageIdsDisposer RegisterUsedVolumeImageIds()
        {
            // A null result here makes UnregisterNotUsedVolumeImageIds return at once for every
            // cell.
            if (!Cells.Any())
            {
                Logger.Debug(
                    "There are no granularity cells for agent '{0}'",
                    _agent.NameForLog);

                return null;
            }

            var allVolumes = GetAllVolumeImagesWithinRetentionPolicy();

            var allVolumeIds = allVolumes.Select(volume => volume.Id);

            // The phase shows the waiting state only while RegisterOrWait blocks, and the previous
            // phase is put back once it returns.
            var oldPhase = base.Phase;
            base.Phase = Core.Implementation.BackgroundJobs.Resources.BackgroundJobsLocalization.JobWaitingForUsedVolumeImages;
            // ToArray runs the deferred query once. The token lets a cancel end the wait.
            var disposer = UsedVolumeImageIdsRegistry.RegisterOrWait(allVolumeIds.ToArray(), CancellationToken);
            base.Phase = oldPhase;
            return disposer;
        }

        private static void UnregisterNotUsedVolumeImageIds(
            CellRollupPlan cellPlan,
            IUsedVolumeImageIdsDisposer allUsedVolumes)
        {
            // With no registration or no volume image list, the cell releases nothing.
            if (allUsedVolumes == null || cellPlan.AllVolumeImages == null)
                return;

            // Collects the images of every chain the cell will delete or merge; these stay
            // registered.
            var usedVolumes = new List<IVolumeImage>();

            if (cellPlan.ChainsToDelete != null && cellPlan.ChainsToDelete.Any())
            {
                usedVolumes.AddRange(cellPlan.ChainsToDelete.SelectMany(x => x));
            }

            if (cellPlan.ChainsToMerge != null && cellPlan.ChainsToMerge.Any())
            {
                usedVolumes.AddRange(cellPlan.ChainsToMerge.SelectMany(x => x));
            }

            // Except also removes duplicates, so each id is passed at most once.
            var unusedVolumeIds = cellPlan.AllVolumeImages.Except(usedVolumes).Select(x => x.Id);

            allUsedVolumes.Unregister(unusedVolumeIds.ToArray());
        }

        private IEnumerable<IVolumeImage> GetAllVolumeImagesWithinRetentionPolicy()
        {
            // The cells are read as newest first, so the last cell gives the lower bound and the
            // first cell gives the upper bound.
            var utcLowerBound = Cells.Last().LowerBound;
            var utcUpperBound = Cells.First().UpperBound;

            // If a Most Restricted Cell Desired Time has been set, use it as the upper bound.
            utcUpperBound = Request.AgentRollupUpperBoundTime != default(DateTime) && Request.AgentRollupUpperBoundTime < utcUpperBound
                ? Request.AgentRollupUpperBoundTime
                : utcUpperBound;
            
            // Uses the upper bound chosen above: the first cell's, or the request's time when it
            // is set and earlier. A point counts when lower bound ≤ created < upper bound, and its
            // volume images are flattened. The query is deferred and runs each time the result is
            // enumerated.
            var allVolumesWithinRPsInCells = RecoveryPointsProvider
                .QueryRecoveryPoints(_agent.Id, false, false)
                .Values
                .Where(x => x.UtcCreateTimestamp >= utcLowerBound && x.UtcCreateTimestamp < utcUpperBound)
                .SelectMany(x => x.VolumeImages);

            return allVolumesWithinRPsInCells;
        }

        private void SyncSeedDrives()
        {
            AgentSeedDrivesInfoCollection seedDrivesInfo = SeedDriveService.GetAgentOutstandingSeedDrives(_agent.Id);
            // With no outstanding seed drives there is nothing to sync.
            if (seedDrivesInfo == null || !seedDrivesInfo.Any())
            {
                return;
            }

            try
            {
                // A SeedDrivesSynchronizationException is swallowed, so plan building and the
                // rollup go on.
                SeedDriveService.SyncSeedDrives(_agent.Id);
            }
            catch (SeedDrivesSynchronizationException)
            {
            }
        }
    }
}
