/*
 * Deletes recovery points for a single agent as a background job, and gives its subclasses a
 * shared lifecycle. InitializeJobInternal finds the agent's repository, subscribes to its status
 * changes, creates the rollup executor, planner and calculator, and sets the summary.
 * JobActionInternal then runs the subclass's DoDeleteJob between O3E start and finish
 * notifications. If the repository is unmounted meanwhile, the status handler cancels the job.
 * After the task ends, JobTaskContinuation tidies the recorded repository settings of
 * recovery-points-only agents, and Dispose drops the status subscription.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Logging;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.Resources;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.Rollup;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    /// <summary>
    /// Subclasses supply DoDeleteJob and the volume image ids they use; they report progress
    /// through ProgressCallbackHandlerDelete and can claim their images with
    /// RegisterUsedVolumeImageIds.
    /// </summary>
    public abstract class DeleteRecoveryPointsJobBase : BackgroundJob, IDeleteRecoveryPointsJob, IVolumeImagesUser
    {
        #region Constructor

        protected DeleteRecoveryPointsJobBase(BackgroundJobRequest request)
            : base(request)
        {
        }

        #endregion

        #region External Dependencies

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsRecoveryPointsProvider AgentsRecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IRollupFactory RollupFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IRollupHelper RollupHelper { get; set; }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }

        [ExternalDependency]
        public IUsedVolumeImageIdsRegistry UsedVolumeImageIdsRegistry { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Set in InitializeJobInternal and stays null when the agent or its repository summary is
        /// not found, so every use checks for null first. Dispose clears it.
        /// </summary>
        private IRepository _agentRepository;
        /// <summary>
        /// These three are created only in InitializeJobInternal, so the protected getters below
        /// return null until the job has been initialized.
        /// </summary>
        private ICellRollupExecutor _cellRollupExecutor;
        private ICellRollupPlanner _planner;
        private IRollupCellCalculator _rollupCalculator;

        #endregion

        #region Properties

        /// <summary>
        /// These are the ids RegisterUsedVolumeImageIds hands to the registry.
        /// </summary>
        public abstract System.Collections.Generic.IEnumerable<string> UsedVolumeImagesIds { get; }

        protected ICellRollupExecutor CellRollupExecutor
        {
            get { return _cellRollupExecutor; }
        }

        protected ICellRollupPlanner Planner
        {
            get { return _planner; }
        }

        protected IRollupCellCalculator RollupCalculator
        {
            get { return _rollupCalculator; }
        }

        protected override Action JobActionInternal
        {
            get
            {
                return () =>
                {
                    try
                    {
                        // The finished notification is sent however DoDeleteJob ends.
                        NotifyO3ERepositoryJobStarted();
                        try
                        {
                            DoDeleteJob();
                        }
                        finally
                        {
                            NotifyO3ERepositoryJobFinished();
                        }

                        // This check runs only after deletion and the finished notification, and
                        // it only logs; a missing repository does not stop the job.
                        if (_agentRepository == null)
                        {
                            Logger.Error("Agent repository is null, how did that happen?");
                        }
                    }
                    catch (AggregateException ex)
                    {
                        // Flatten unwraps nested AggregateExceptions. If the first inner error is
                        // a cancellation and the token was cancelled, ThrowIfCancellationRequested
                        // surfaces a plain OperationCanceledException. Otherwise the original
                        // AggregateException is rethrown.
                        var innerException = ex.Flatten().InnerException;

                        if (innerException is OperationCanceledException)
                        {
                            CancellationToken.ThrowIfCancellationRequested();
                        }

                        throw;
                    }
                };
            }
        }

        /// <summary>
        /// Subclasses set this; DeleteVolumeImagesJob takes it from the deleter's count.
        /// </summary>
        protected int Count { get; set; }
        #endregion

        protected abstract void DoDeleteJob();

        protected override void InitializeJobInternal()
        {
            // Archived agents are excluded, so for an archived agent the info is null and no
            // repository or summary is set.
            const bool includeArchivedAgent = false;

            _agentRepository = null;

            // SingleOrDefault throws if the request names more than one agent.
            var agentRecoveryPointsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(
                Request.AgentIds.SingleOrDefault(), 
                includeArchivedAgent);
            if (agentRecoveryPointsInfo != null && agentRecoveryPointsInfo.RepositorySummaryInfo != null)
            {
                _agentRepository = RepositoriesProvider.AllRepositories[agentRecoveryPointsInfo.RepositorySummaryInfo.Id];
            }

            // Jobs on hosted backup library or O3E repositories are made non-cancelable.
            if (_agentRepository != null && (_agentRepository.RepositoryType == RepositoryType.HostedBackupLibrary || _agentRepository.RepositoryType == RepositoryType.O3E))
            {
                IsCancelable = false;
            }

            if (_agentRepository != null)
            {
                // This subscription is removed again in Dispose.
                _agentRepository.RepositoryStatusChanged += RepositoryStatusChanged;
            }

            _cellRollupExecutor = RollupFactory.CreateExecutor();
            _planner = RollupFactory.CreatePlanner();
            _rollupCalculator = RollupFactory.CreateCalculator();

            if (agentRecoveryPointsInfo != null)
            {
                Summary = SafeFormatter.Format(
                    RecoveryPointsLocalization.Culture,
                    RecoveryPointsLocalization.DeletingRecoveryPointsForAgent,
                    agentRecoveryPointsInfo.AgentDisplayName);
            }
        }

        protected override void JobTaskContinuation(Task antecedent)
        {
            try
            {
                var agentId = Request.AgentIds.SingleOrDefault();
                IRecoveryPointsOnlyAgent agent;

                // Only recovery-points-only agents are tidied; other agents are left unchanged.
                if (AgentsProvider.RecoveryPointsOnlyAgents.TryGetValue(agentId, out agent))
                {
                    // With no recovery points left, the agent's protection settings are deleted
                    // and the agent is removed from storage. The cast requires AgentsProvider to
                    // also implement IAgentsStorage.
                    if (!RecoveryPointsProvider.AgentHasRecoveryPoints(agentId))
                    {
                        agent.Configuration.ProtectionSettings.Delete();
                        ((IAgentsStorage)AgentsProvider).Remove(agent);
                        return;
                    }

                    // if no recovery points are left in the recorded repository, clear it
                    var agentRecoveryPoints = RecoveryPointsProvider.QueryRecoveryPoints(agentId, true, true);

                    var recoveryPointSettings = agent.Configuration.AgentRecoveryPointsInfo.Get();

                    // Example: the primary repository recorded is A, and every remaining point
                    // lies in B. The primary fields are then reset and the count becomes the
                    // number of non-hidden points left. Because of the else-if, at most one of
                    // primary and secondary is cleared per run.
                    if (recoveryPointSettings.RepositoryId != Guid.Empty && agentRecoveryPoints.All(keyValuePair => keyValuePair.Value.RepositoryId != recoveryPointSettings.RepositoryId))
                    {
                        agent.Configuration.AgentRecoveryPointsInfo.Change(x =>
                        {
                            x.RepositoryId = Guid.Empty;
                            x.RepositoryName = string.Empty;
                            x.RepositoryType = RepositoryType.None;
                            x.RecoveryPointCount = Convert.ToUInt32(
                                agentRecoveryPoints.Count(y => !y.Value.IsHidden));
                        }, true);
                    }
                    // if no recovery points are left in the recorded secondary repository, clear it
                    else if (recoveryPointSettings.SecondaryRepositoryId != Guid.Empty && agentRecoveryPoints.All(keyValuePair => keyValuePair.Value.RepositoryId != recoveryPointSettings.SecondaryRepositoryId))
                    {
                        agent.Configuration.AgentRecoveryPointsInfo.Change(x =>
                        {
                            x.SecondaryRepositoryId = Guid.Empty;
                            x.SecondaryRepositoryName = string.Empty;
                            x.SecondaryRepositoryType = RepositoryType.None;
                            x.RecoveryPointCount = Convert.ToUInt32(
                                agentRecoveryPoints.Count(y => !y.Value.IsHidden));
                        }, true);
                    }
                }
            }
            finally
            {
                // The base continuation runs even if the tidy-up above throws.
                base.JobTaskContinuation(antecedent);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_agentRepository != null)
            {
                _agentRepository.RepositoryStatusChanged -= RepositoryStatusChanged;
                _agentRepository = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Converts to a percentage, so 50 of 200 done gives 25.
        /// </summary>
        protected void ProgressCallbackHandlerDelete(ulong progressDone, ulong totalToDo)
        {
            Progress = (ulong)(progressDone / (double)totalToDo * 100);
        }

        protected IUsedVolumeImageIdsDisposer RegisterUsedVolumeImageIds()
        {
            // The phase shows the wait while RegisterOrWait blocks on images held by other users,
            // and it is put back once the call returns. The caller owns the returned disposer.
            var originalPhase = Phase;
            Phase = BackgroundJobsLocalization.JobWaitingForUsedVolumeImages;
            var usedVolumeImageIds = UsedVolumeImageIdsRegistry
                .RegisterOrWait(UsedVolumeImagesIds.ToArray(), CancellationToken);
            Phase = originalPhase;
            return usedVolumeImageIds;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="we don't ever want to fail here")]
        private void RepositoryStatusChanged(object sender, RepositoryStatusChangedEventArgs e)
        {
            // Only a change to Unmounted triggers cancellation; all other status changes are
            // ignored.
            if (e.NewStatus != RepositoryStatus.Unmounted)
            {
                return;
            }

            Logger.Info(
                "Cancelling deleting recovery point {0} due to repository {1} ({2}) being unmounted",
                Id,
                e.RepositoryName,
                e.RepositoryId);

            // Errors from Cancel and from the wait are swallowed so that the handler never throws
            // into the code raising the repository event.
            try
            {
                Cancel();
            }
            catch (Exception)
            {
            }

            try
            {
                Task.WaitMinuteForCompletion();
            }
            catch (Exception)
            {
            }
        }

        private void NotifyO3ERepositoryJobFinished()
        {
            // Both notifications apply only to O3E repositories, and the started and finished
            // calls are always issued as a pair from JobActionInternal.
            if (_agentRepository != null && _agentRepository.RepositoryType == RepositoryType.O3E)
            {
                var o3ERepository = (IO3ERepository)_agentRepository;
                o3ERepository.NotifySnapshotDeletionFinished();
            }
        }

        private void NotifyO3ERepositoryJobStarted()
        {
            if (_agentRepository != null && _agentRepository.RepositoryType == RepositoryType.O3E)
            {
                var o3ERepository = (IO3ERepository)_agentRepository;
                o3ERepository.NotifySnapshotDeletionStarted();
            }
        }
    }
}
