/*
 * Runs a cancelable background job that moves one agent's recovery points from an origin
 * repository to a target repository, counting progress in bytes. Initialization loads the
 * persisted migration progress and the target repository. Any failure there is stored and rethrown
 * when the job action runs. The action loops: it waits until the job is canceled or the pause
 * event is set, builds a migration worker, and runs it. A pause (cancelling the linked token) or a
 * retryable error sends it round again, and once the worker reports the last chain migrated the
 * agent is switched to the target repository. Pause reasons are counted under `_pauseLock`, and
 * execution resumes only when the count returns to zero. At the end the progress records are
 * deleted, along with the recovery points left in the origin repository on success or in the
 * target repository on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Exceptions;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.Migration;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    using AgentMigrationJobRequest = Replay.Core.Contracts.Repositories.O3E.Phantom.AgentMigrationJobRequest;

    /// <summary>
    /// Registers the job as a cancelable agent storage migration. `Progress` is advanced by the
    /// byte counts the worker passes to the chain callback in `InitializeMigration`.
    /// </summary>
    [BackgroundJobStaticInfo(
        BackgroundJobType.AgentStorageMigration,
        JobProgressUnitName = "bytes",
        IsCancelable = true)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No way")]
    public class AgentMigrationJob : BackgroundJob, IAgentMigrationJob
    {
        public const RepositoryType TargetRepositoryType = RepositoryType.ReFsPhantom;

        public const RepositoryType OriginRepositoryType = RepositoryType.O3EPhantom;

        /// <summary>
        /// Resolved from `TargetRepositoryId` during initialization. It holds the in-progress
        /// marker file and is handed to every migration worker.
        /// </summary>
        private IO3ERepository _targetRepository;

        /// <summary>
        /// Persisted migration state. Every change goes through `ChangeAgentMigrationProgress`,
        /// which writes it back to the register, so a later launch can read where the migration
        /// stopped.
        /// </summary>
        private AgentMigrationProgressInfo _agentMigrationProgress;

        /// <summary>
        /// Linked to the job's `CancellationToken`. Cancelling this source alone pauses the
        /// migration, while cancelling the job also cancels it. It is replaced after each pause
        /// because a cancelled source cannot be reused.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private Exception _initializeException;

        private bool _pausedOnTimeout;

        private bool _pausedOnError;

        /// <summary>
        /// Number of outstanding pause reasons: each undisposed `PauseExecution` handle, a timeout
        /// pause, and an error pause. `TryContinueExecution` resumes only when it is zero.
        /// </summary>
        private int _pausedCount;

        /// <summary>
        /// Attempts left before user intervention. It is reset to the configured `RetryCount`
        /// whenever a chain migrates, so failures are counted per chain. A negative value means the
        /// next failure is thrown.
        /// </summary>
        private int _retryCount;

        /// <summary>
        /// One-shot timer for nightly jobs, created on the first `ConfigureJobTimeout` and rearmed
        /// on each attempt.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Starts signaled so the first loop iteration passes straight through. It is reset on
        /// pause and set again by `TryContinueExecution`.
        /// </summary>
        private readonly ManualResetEvent _jobPausedEvent = new ManualResetEvent(true);

        /// <summary>
        /// Guards the pause counter, the pause flags, the event and the replacement of
        /// `_cancellationTokenSource`.
        /// </summary>
        private readonly object _pauseLock = new object();

        public AgentMigrationJob(AgentMigrationJobRequest request)
            : base(request)
        {
        }

        #region Events

        public event EventHandler ExecutionPaused;

        public event EventHandler ExecutionResumed;

        public event EventHandler ConditionChanged;

        #endregion

        [ExternalDependency]
        public IAgentMigrationWorkerFactory AgentMigrationWorkerFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentMigrationRegisterInternal AgentMigrationRegister { get; set; }

        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointService { get; set; }

        public bool LastChainMigrated
        {
            get
            {
                return _agentMigrationProgress.LastChainMigrated;
            }

            private set
            {
                // The setter persists the flag, so a resumed job knows the agent already points at
                // the target repository.
                ChangeAgentMigrationProgress(x => x.LastChainMigrated = value);
            }
        } 

        public bool IsPaused
        {
            get
            {
                // Reads the persisted migration status, not the background job status.
                return _agentMigrationProgress.Status == MigrationStatus.Paused;
            }
        }

        public bool IsNightlyJob
        {
            get
            {
                return _agentMigrationProgress.IsNightlyJobEnabled;
            }
        }

        public Guid AgentId
        {
            get { return _agentMigrationProgress.AgentId; }
        }

        public Guid TargetRepositoryId
        {
            get { return _agentMigrationProgress.TargetRepositoryId; }
        }

        public Guid OriginRepositoryId
        {
            get { return _agentMigrationProgress.OriginRepositoryId; }
        }

        public AgentMigrationJobRequest Request
        {
            get { return (AgentMigrationJobRequest)base.Request; }
        }

        public bool ConditionReached
        {
            // Becomes true when the last chain is migrated, at which point `ConditionChanged` is
            // raised.
            get
            {
                return LastChainMigrated;
            }
        }

        protected override Action JobActionInternal
        {
            get { return MigrateAgentStorageInternal; }
        }

        private DateTime BoundaryRecoveryPointDate
        {
            get
            {
                return _agentMigrationProgress.BoundaryRecoveryPointDate;
            }
        }

        private string AgentDisplayName
        {
            get
            {
                return _agentMigrationProgress.AgentDisplayName;
            }
        }

        /// <summary>
        /// Removes only the timeout pause. If a `PauseExecution` handle is still undisposed, the
        /// count stays above zero and the job stays paused.
        /// </summary>
        public void TryContinueAsNightlyScheduled()
        {
            lock (_pauseLock)
            {
                if (_pausedOnTimeout)
                {
                    _pausedCount--;
                    _pausedOnTimeout = false;
                    Logger.Debug("Continue agent migration job as nightly scheduled");
                    TryContinueExecution();
                }
            }
        }

        /// <summary>
        /// Removes only the error pause set by `PauseOnError`. The job status is set to Running
        /// after the continuation attempt.
        /// </summary>
        public void TryContinueByUser()
        {
            lock (_pauseLock)
            {
                if (_pausedOnError)
                {
                    _pausedCount--;
                    _pausedOnError = false;
                    Logger.Debug("Continue agent migration job by user request");
                    TryContinueExecution();
                    Status = Replay.Reporting.Contracts.JobStatus.Running;
                }
            }
        }

        /// <summary>
        /// Returns a handle whose disposal removes this pause reason and tries to resume. For a
        /// finished job, `ExecutionPaused` is still raised, so anyone waiting for it is released,
        /// and the handle does nothing.
        /// </summary>
        public IDisposable PauseExecution()
        {
            if (Status.IsCompleted())
            {
                Logger.Warn("Job has been already finished. There is nothing to pause.");
                OnExecutionPaused();
                return Disposable.Create(() => { });
            }

            PauseInternal();
            return Disposable.Create(() =>
            {
                lock (_pauseLock)
                {
                    _pausedCount--;
                    TryContinueExecution();
                }
            });
        }

        /// <summary>
        /// Only `MigrationConfiguration` is taken from the new request. `RetryCount` is reread
        /// after each migrated chain, `RetryInterval` on each retry wait, and `MaxExecutionTime` at
        /// the next `ConfigureJobTimeout`.
        /// </summary>
        public override void UpdateJobRequest(BackgroundJobRequest request)
        {
            Request.MigrationConfiguration = ((AgentMigrationJobRequest)request).MigrationConfiguration;
            OnRequestChanged();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                 Justification = "Initialize method should now throw exceptions")]
        protected override void InitializeJobInternal()
        {
            // The progress must be read first, because `TargetRepositoryId` and `AgentDisplayName`
            // come from it. `Single()` throws unless exactly one agent id is requested. Any
            // exception here is kept for `MigrateAgentStorageAction` to rethrow.
            try
            {
                Phase = O3ELocalization.PreparationForMigration;
                Summary = RepositoriesLocalization.MigratingAgentRepositoryDescription;
                _retryCount = Request.MigrationConfiguration.RetryCount;
                _agentMigrationProgress = AgentMigrationRegister.ReadAgentMigrationProgress(Request.AgentIds.Single());
                _targetRepository = GetO3ERepository(TargetRepositoryId);
                Summary = RepositoriesLocalization.MigratingAgentRepository.Int()
                    .SafeFormat(AgentDisplayName, _targetRepository.Name);
                SetMigrationStatus(MigrationStatus.Started);
                InitializeJobCancellationToken();
                // This marker is deleted only after a worker finishes its migration, so it stays
                // in place across pauses and failures.
                _targetRepository.VolumeSnapshotRegistry.CreateAgentMigrationInProgressMarkerFile(AgentId);
            }
            catch (Exception exception)
            {
                Logger.ErrorException(exception, "Exception occurred during initialization the migration job.");
                _initializeException = exception;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                }

                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }

                _jobPausedEvent.Dispose();
            }

            base.Dispose(disposing);
        }

        private void PauseInternal()
        {
            // When not yet paused, cancelling the linked source makes the running worker throw
            // `OperationCanceledException`. The loop then records the pause and raises
            // `ExecutionPaused`. When already paused, the extra reason is counted and the event is
            // raised at once.
            lock (_pauseLock)
            {
                Logger.Debug("Pausing agent migration job");
                if (!IsPaused)
                {
                    _cancellationTokenSource.Cancel();
                    _pausedCount++;
                }
                else
                {
                    _pausedCount++;
                    OnExecutionPaused();
                }
            }
        }

        private void TryContinueExecution()
        {
            // Callers hold `_pauseLock`. For example, two `PauseExecution` handles give a count of
            // 2: disposing the first leaves 1 and only logs, and disposing the second reaches 0
            // and sets the event.
            if (_pausedCount == 0)
            {
                Logger.Debug("Starting continuation of migration for the agent '{0}'", AgentDisplayName);
                _jobPausedEvent.Set();
                SetContinuedStatus();
            }
            else
            {
                Logger.Warn("Can not continue execution. Job pause handlers count number: '{0}'", _pausedCount);
            }
        }

        private void MigrateAgentStorageInternal()
        {
            // Only a nightly job that is cancelled keeps its progress records, leaving them for a
            // later launch. Any other cancellation or failure runs the failure cleanup before
            // rethrowing.
            try
            {
                MigrateAgentStorageAction();
            }
            catch (OperationCanceledException)
            {
                if (IsNightlyJob)
                {
                    SetPausedStatus();
                    throw;
                }

                DeleteObsoleteData(false);
                throw;
            }
            catch
            {
                DeleteObsoleteData(false);
                throw;
            }

            // Reached only when the worker finished, so the origin copies are obsolete.
            DeleteObsoleteData(true);
            Status = Replay.Reporting.Contracts.JobStatus.Done;
        }

        private void MigrateAgentStorageAction()
        {
            // Initialization failures surface here so the job fails through the normal cleanup
            // path.
            if (_initializeException != null)
            {
                throw _initializeException;
            }

            CancellationToken.ThrowIfCancellationRequested();
            bool finished = false;
            // When a nightly job is recovered, it is paused at once. Setting Running first makes
            // `PauseInternal` cancel the linked source. The first iteration then throws from
            // `InitializeMigration`'s token check and lands in the pause branch, so the job waits
            // for the nightly continuation.
            if (Request.RecoverAfterCoreStop)
            {
                SetMigrationStatus(MigrationStatus.Running);
                if (IsNightlyJob)
                {
                    PauseOnTimeout(null, null);
                }
            }

            do
            {
                // Blocks while paused. Waking on the job's token lets a cancel end a paused job.
                WaitHandle.WaitAny(new WaitHandle[] { CancellationToken.WaitHandle, _jobPausedEvent });
                CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using (var migrationWorker = InitializeMigration())
                    {
                        if (IsNightlyJob)
                        {
                            ConfigureJobTimeout();
                        }

                        migrationWorker.Migrate(_cancellationTokenSource.Token);
                        _targetRepository.VolumeSnapshotRegistry.DeleteAgentMigrationInProgressMarkerFile(AgentId);
                        finished = true;
                    }
                }
                catch (AgentMigrationException)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    lock (_pauseLock)
                    {
                        SetPausedStatus();
                        InitializeJobCancellationToken();
                        _jobPausedEvent.Reset();
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionShouldBeThrown(ex))
                    {
                        throw;
                    }
                }
                finally
                {
                    // Drops a timeout pause that was postponed during this attempt, so it cannot
                    // fire during a later attempt.
                    ConditionChanged -= PauseOnTimeout;
                }
            }
            while (!finished);
        }
        
        /// <summary>
        /// Example with `RetryCount` 2 and no chain completing: failures one and two wait and leave
        /// 1 then 0. Failure three raises the intervention event, pauses on error and leaves -1.
        /// Failure four is thrown.
        /// </summary>
        private bool ExceptionShouldBeThrown(Exception exception)
        {
            var errorDescription = "Exception occured during migration of agent {0}".SafeFormat(AgentDisplayName);
            Logger.ErrorException(exception, errorDescription);

            // Known configuration issues
            if (_agentMigrationProgress.Status == MigrationStatus.Started)
            {
                return true;
            }

            if (_retryCount < 0)
            {
                return true;
            }

            if (_retryCount == 0)
            {
                EventGenerator.GenerateEvent<MachineMigrationNeedsUserInterventionEvent, MachineMigrationDetailsInfo>(
                    new MachineMigrationDetailsInfo(AgentDisplayName));
                PauseOnError();
                _retryCount--;
            }

            if (_retryCount > 0)
            {
                EventGenerator.GenerateEvent<MachineMigrationFacedProblemsEvent, MachineMigrationDetailsInfo>(
                        new MachineMigrationDetailsInfo(AgentDisplayName));

                // Waits in 2-second steps, updating the phase with the remaining time, and stops
                // early if the linked source is cancelled. For example, a 5-second interval takes
                // three steps: 5, 3, 1.
                var timeElapsedPerStep = TimeSpan.FromSeconds(2);
                var remainingTime = Request.MigrationConfiguration.RetryInterval;
                while (remainingTime > TimeSpan.Zero && !_cancellationTokenSource.IsCancellationRequested)
                {
                    Phase = O3ELocalization.ReconnectingAndContinueMigration.Int().SafeFormat(remainingTime);
                    _cancellationTokenSource.Token.WaitHandle.WaitOne(timeElapsedPerStep);
                    remainingTime = remainingTime.Subtract(timeElapsedPerStep);
                }

                _retryCount--;
            }

            return false;
        }

        private IAgentMigrationWorker InitializeMigration()
        {
            Logger.Debug("Starting migration job for the agent '{0}'", AgentDisplayName);
            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

            // Unknown agents and proxy agents skip the replication-only check on the target
            // repository.
            var agent = AgentsProvider.AllAgents.GetValueOrDefault(AgentId);
            var checkProtected = agent != null && agent.AgentType != AgentType.ProxyAgent;

            CheckRepository(TargetRepositoryId, checkProtected);
            CheckRepository(OriginRepositoryId, false);

            // Each migrated chain restores the full retry budget and adds its bytes to `Progress`.
            Action<ulong> chainMigrationCallback = bytesMigrated =>
            {
                _retryCount = Request.MigrationConfiguration.RetryCount;
                Progress += bytesMigrated;
            };

            // The worker gets a clone, so its changes do not alter the job's persisted progress
            // object.
            var migrationWorker = AgentMigrationWorkerFactory.CreateMigrationWorker(
                (AgentMigrationProgressInfo)_agentMigrationProgress.Clone(),
                Request.MigrationConfiguration,
                _targetRepository,
                chainMigrationCallback,
                BoundaryRecoveryPointDate);

            migrationWorker.LastChainMigrated += OnLastChainMigrated;
            migrationWorker.Initialize();

            SetMigrationStatus(MigrationStatus.Running);
            // The total is computed only once, on the first attempt, so resumed attempts keep the
            // original total and the progress already counted.
            TotalWork = TotalWork != 0 ? TotalWork : migrationWorker.CalculateTotalProgress();
            Phase = LastChainMigrated
                ? O3ELocalization.RecoveryPointsMigrating
                : O3ELocalization.LastChainMigrating;
            return migrationWorker;
        }

        private void InitializeJobCancellationToken()
        {
            // The old source is disposed before being replaced.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
            }

            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(new[] { CancellationToken });
        }

        /// <summary>
        /// Used directly, as the timer action, and as a postponed `ConditionChanged` handler.
        /// </summary>
        private void PauseOnTimeout(object sender, EventArgs args)
        {
            PauseInternal();
            _pausedOnTimeout = true;
            Logger.Debug("Migration has been paused due to timeout");
        }

        /// <summary>
        /// Counts a pause reason without cancelling the token, because the worker has already
        /// failed on this thread. The loop then blocks until `TryContinueByUser` removes the
        /// reason.
        /// </summary>
        private void PauseOnError()
        {
            lock (_pauseLock)
            {
                _pausedCount++;
                _pausedOnError = true;
                _jobPausedEvent.Reset();
                SetPausedStatus();
            }

            Logger.Debug("Migration job is waiting for user response");
            Status = Replay.Reporting.Contracts.JobStatus.WaitingForUser;
        }

        private void SetPausedStatus()
        {
            SetMigrationStatus(MigrationStatus.Paused);
            Status = Replay.Reporting.Contracts.JobStatus.Paused;
            Phase = O3ELocalization.WaitingForTheNextJobLaunch;
            OnExecutionPaused();
        }

        private void SetContinuedStatus()
        {
            SetMigrationStatus(MigrationStatus.Running);
            Status = Replay.Reporting.Contracts.JobStatus.Running;
            Phase = LastChainMigrated
                ? O3ELocalization.RecoveryPointsMigrating
                : O3ELocalization.LastChainMigrating;
            if (ExecutionResumed != null)
            {
                ExecutionResumed(this, null);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Just let me do it")]
        private void OnLastChainMigrated(object sedner, EventArgs eventArgs)
        {
            Logger.Debug("Last chain of recovery points has been migrated. Agent name: '{0}'", AgentDisplayName);
            ChangeAgentRepository(TargetRepositoryId);
            SetAgentDirectToTargetProperty();
            DisableTieringIfAny();
            Phase = O3ELocalization.RecoveryPointsMigrating;
            LastChainMigrated = true;
            if (ConditionChanged != null)
            {
                try
                {
                    ConditionChanged(this, null);
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "One of the subscribers threw an exception.");
                }
            }
        }

        private void RevertChangesIfNeeded()
        {
            // The agent's repository was changed only after the last chain migrated, so there is
            // nothing to revert before that.
            if (!LastChainMigrated)
            {
                return;
            }

            ChangeAgentRepository(OriginRepositoryId);
        }

        private void DeleteObsoleteData(bool migrationSucceed)
        {
            // Progress records are removed in every outcome.
            AgentMigrationRegister.DeleteAgentMigrationProgress(AgentId);
            AgentMigrationRegister.DeleteVolumeImagesProgressInfo(AgentId);
            if (migrationSucceed)
            {
                Phase = O3ELocalization.DeleteObsoleteRecoveryPointsMigrationSucceed;
                DeleteObsoleteRecoveryPoints(OriginRepositoryId);
            }
            else
            {
                // On failure the agent is first pointed back at the origin, then the partial
                // copies in the target are removed.
                RevertChangesIfNeeded();
                Phase = O3ELocalization.DeleteObsoleteRecoveryPointsMigrationFailed;
                DeleteObsoleteRecoveryPoints(TargetRepositoryId);
            }
        }

        private void DeleteObsoleteRecoveryPoints(Guid repositoryId)
        {
            // Both regular and duplicated volume images of this agent in the given repository are
            // removed.
            var volumeImages = RecoveryPointsProvider.FindVolumeImages(
                x => x.AgentId == AgentId && x.RepositoryId == repositoryId).ToList();
            DeleteVolumeImages(volumeImages);

            var duplicatedVolumeImages = RecoveryPointsProvider.FindDuplicatedVolumeImages(
                x => x.AgentId == AgentId && x.RepositoryId == repositoryId).ToList();
            DeleteVolumeImages(duplicatedVolumeImages);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "We should not fail this operation")]
        private void DeleteVolumeImages(IList<IVolumeImage> volumeImages)
        {
            // An empty list is skipped without locking anything.
            if (!volumeImages.Any())
            {
                return;
            }

            try
            {
                // Deletion is awaited synchronously. Errors are only logged, so the job's own
                // outcome is not replaced by a cleanup failure.
                using (var deleter = RecoveryPointService.LockForDelete(volumeImages))
                {
                    deleter.StartDelete(CancellationToken.None, null, true).Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Failed to delete volume images.");
            }
        }

        private void ChangeAgentRepository(Guid newAgentRepoId)
        {
            IAgent agent;
            // Does nothing if the agent is not known.
            if (!AgentsProvider.AllKnownAgents.TryGetValue(AgentId, out agent))
            {
                return;
            }

            Logger.Debug("Changing agent repository to the repository with id: '{0}'", newAgentRepoId);
            agent.Configuration.OfProtection.Change(config => config.StorageConfiguration.RepositoryId = newAgentRepoId, true);
        }

        private void SetAgentDirectToTargetProperty()
        {
            IProtectedAgent agent;
            if (!AgentsProvider.ProtectedAgents.TryGetValue(AgentId, out agent))
            {
                return;
            }

            // Writes the transfer configuration only when direct-to-target transfer is off.
            var agentTransferConfiguration = agent.Configuration.OfTransfer.Get();
            if (!agentTransferConfiguration.EnableDirectToTargetTransfer)
            {
                agent.Configuration.OfTransfer.Change(x => x.EnableDirectToTargetTransfer = true, true);
            }
        }

        private void DisableTieringIfAny()
        {
            IProtectedAgent agent;
            if (!AgentsProvider.ProtectedAgents.TryGetValue(AgentId, out agent))
            {
                return;
            }

            // Tiering counts as active only when the relocation scope exists and is enabled.
            // Disabling it also clears the relocation target id and id string.
            var retentionPolicy = agent.Configuration.RetentionPolicy.Get().Policy;
            if (retentionPolicy.RelocateOutdated == null
                || retentionPolicy.RelocateOutdated.RelocationScope == null
                || !retentionPolicy.RelocateOutdated.RelocationScope.Enabled)
            {
                return;
            }

            agent.Configuration.RetentionPolicy.Change(x =>
                                                           {
                                                               x.Policy.RelocateOutdated.RelocationScope.Enabled =
                                                                   false;
                                                               x.Policy.RelocateOutdated.TargetRepositoryId =
                                                                   Guid.Empty;
                                                               x.Policy.RelocateOutdated.TargetRepositoryIdString =
                                                                   string.Empty;
                                                           }, true);
        }

        private IO3ERepository GetO3ERepository(Guid repositoryId)
        {
            IO3ERepository repository;
            // A missing key becomes an `InvalidOperationException` naming the id. During
            // initialization it is stored and rethrown by the job action.
            try
            {
                repository = RepositoriesProvider.O3EPhantomRepositories[repositoryId];
            }
            catch (KeyNotFoundException knfEx)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "Repository with id '{0}' is missing", repositoryId),
                    knfEx);
            }
            
            return repository;
        }

        private void CheckRepository(Guid repositoryId, bool checkRepositoryType)
        {
            // The repository must be assigned, initialized and maintained, and, when
            // `checkRepositoryType` is set, not replication only. Otherwise an exception reaches
            // the retry logic in the migration loop.
            var repository = RepositoriesProvider.AllRepositories[repositoryId];
            if (repository == null)
            {
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Cannot perform repository migration. Repository for the agent '{0} is not assigned'",
                        AgentDisplayName));
            }

            if (repository.Status != RepositoryStatus.Initialized)
            {
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Cannot perform repository migration. Repository '{0}' is not mounted",
                        repository.Name));
            }

            if (!RepositoriesMaintenanceManager.IsRepositoryMaintained(repositoryId))
            {
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Cannot perform repository migration. Repository '{0}' is not maintained",
                        repository.Name));
            }

            if (checkRepositoryType && repository.IsReplicationOnly)
            {
                throw new ReplicationOnlyRepositoryException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Cannot perform repository migration. Repository '{0}' is replication only",
                        repository.Name));
            }
        }

        private void ConfigureJobTimeout()
        {
            Logger.Debug(
                "Configuring job timeout. Timeout value in minutes: '{0}'",
                Request.MigrationConfiguration.MaxExecutionTime.TotalMinutes);
            // The timer's action pauses at once if the last chain is migrated. Otherwise it
            // subscribes `PauseOnTimeout` to `ConditionChanged`, so the pause happens right after
            // that chain.
            if (_timer == null)
            {
                _timer = new Timer(obj =>
                {
                    if (LastChainMigrated)
                    {
                        PauseOnTimeout(null, null);
                    }
                    else
                    {
                        Logger.Info("Last chain for recovery points has not yet migrated. Job pause will be postponed.");
                        ConditionChanged += PauseOnTimeout;
                    }
                });
            }

            var dueTime = Request.MigrationConfiguration.MaxExecutionTime;
            // A period of -1 milliseconds makes the timer fire once. Calling `Change` on each
            // attempt restarts the countdown from `MaxExecutionTime`.
            _timer.Change(dueTime, TimeSpan.FromMilliseconds(-1));
        }

        private void OnExecutionPaused()
        {
            if (ExecutionPaused != null)
            {
                ExecutionPaused(this, null);
            }
        }

        private void SetMigrationStatus(MigrationStatus newStatus)
        {
            ChangeAgentMigrationProgress(x => x.Status = newStatus);
        }

        /// <summary>
        /// Changes the shared progress object and immediately persists it under the agent id.
        /// </summary>
        private void ChangeAgentMigrationProgress(Action<AgentMigrationProgressInfo> changeAction)
        {
            changeAction(_agentMigrationProgress);
            AgentMigrationRegister.WriteAgentMigrationProgress(_agentMigrationProgress.AgentId, _agentMigrationProgress);
        }
    }
}
