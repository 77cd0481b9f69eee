/*
 * Runs maintenance on one repository as a parent background job. It first stops other jobs that
 * touch the repository: jobs that can pause are paused, and the rest are cancelled. It then frees
 * the repository's recovery points from mounts and builds a set of child jobs chosen from the
 * repository type, the request flags and the settings. DoJob starts those children one at a time,
 * finding each by type: check, mount, cache recalculation, duplicate cleanup, recovery-point
 * loading and read checks. `_repository` must be set by InitializeJobInternal before the job
 * action or the continuation runs. The continuation marks maintenance finished if that has not
 * already happened and releases the paused jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    /// <summary>
    /// Attempts to unmount, check and mount repository
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "It's ok here")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "It's required to implement IParentBackgroundJob by IMaintainRepositoryJob")]
    [BackgroundJobStaticInfo(BackgroundJobType.MaintainRepository, IsCancelable = false, JobProgressUnitName = "percent")]
    public class MaintainRepositoryJob : ParentBackgroundJob, IMaintainRepositoryJob
    {
        /// <summary>
        /// Used as the limit both for pausing jobs and for waiting on the cancellation of jobs that
        /// cannot pause; read as milliseconds, 10800000 is three hours.
        /// </summary>
        private const int JobRepositoryMaintenanceCancellationTimeout = 10800000;

        public MaintainRepositoryJob(MaintainRepositoryJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Typed view of the base request; the constructor only accepts a
        /// MaintainRepositoryJobRequest, so the cast holds for the request passed there.
        /// </summary>
        public new MaintainRepositoryJobRequest Request
        {
            get { return (MaintainRepositoryJobRequest)base.Request; }
        }

        [ExternalDependency] public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }
        [ExternalDependency] public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency] public IRecoveryPointsStorage RecoveryPointsStorage { get; set; }
        [ExternalDependency] public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        [ExternalDependency] public ILocalMountService LocalMountService { get; set; }

        [ExternalDependency] public IRemoteMountService RemoteMountService { get; set; }

        [ExternalDependency] public IFileVersionMergerFactory FileVersionMergerFactory { get; set; }

        [ExternalDependency]
        public IBackgroundJobRepositoriesRetrieverFactory BackgroundJobRepositoriesRetrieverFactory { get; set; }

        [ExternalDependency]
        public IDvmRepositoryService DvmRepositoryService { get; set; }

        /// <summary>
        /// Two services share the interface name IO3ERepositoryService from different namespaces;
        /// WriteCoreSecurityInfo picks between them by repository type.
        /// </summary>
        [ExternalDependency] public global::Replay.Core.Contracts.O3E.IO3ERepositoryService O3EDRRepositoryService { get; set; }
        [ExternalDependency] public global::Replay.Core.Contracts.O3E.Phantom.IO3ERepositoryService O3EPhantomRepositoryService { get; set; }

        [ExternalDependency] public ICoreSettingsService CoreSettingsService { get; set; }

        /// <summary>
        /// Moves through the steps of DoJob; the finally block in DoJob tests it against Completed
        /// to decide whether the repository must be mounted again.
        /// </summary>
        public RepositoryMaintenanceState RepositoryMaintenanceState { get; set; }
        public Guid RepositoryId => Request.RepositoryId;
        /// <summary>
        /// The base job runs DoJob as its work; JobTaskContinuation runs after that work ends.
        /// </summary>
        protected override Action JobActionInternal => DoJob;

        /// <summary>
        /// Set once in InitializeJobInternal; every other member reads it without a null check.
        /// </summary>
        private IRepository _repository;
        /// <summary>
        /// Holds the pause returned by PauseWhere so the paused jobs stay paused for the whole
        /// maintenance, until the continuation disposes it.
        /// </summary>
        private IDisposable _pausedJobsHandler;

        protected override void InitializeJobInternal()
        {
            // Looks the repository up by the request id; all later steps work on this instance.
            _repository = RepositoriesProvider.AllRepositories[Request.RepositoryId];
            Summary = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.MaintainingRepository, _repository.RepositoryType.ToLocalizedString(), _repository.Name);
            // Resets the state so a stale value from a previous use does not skip the remount
            // check in DoJob.
            RepositoryMaintenanceState = RepositoryMaintenanceState.Idle;
        }

        /// <summary>
        /// Runs after DoJob ends, whether it succeeded or threw.
        /// </summary>
        protected override void JobTaskContinuation(Task antecedent)
        {
            try
            {
                // DoJob marks maintenance finished in its finally block, but a failure before that
                // point, or inside that block, leaves it unmarked; this closes it here. The guard
                // keeps the call from running twice.
                if (!RepositoriesMaintenanceManager.IsRepositoryMaintained(_repository.Id))
                {
                    SetRepositoriesMaintenanceFinished();
                }
                WriteCoreSecurityInfo();
            }
            finally
            {
                // Disposal sits in finally so the paused jobs are released even when marking the
                // repository finished or writing security info throws; the base continuation runs
                // last.
                if (_pausedJobsHandler != null)
                    _pausedJobsHandler.Dispose();
                base.JobTaskContinuation(antecedent);
            }
        }

        /// <summary>
        /// Raises the maintained flag on O3E repositories, reversing the false set at the start of
        /// DoJob, and tells the manager maintenance has ended.
        /// </summary>
        private void SetRepositoriesMaintenanceFinished()
        {
            SetO3ERepositoryMaintainedState(true);
            RepositoriesMaintenanceManager.SetMaintenanceRepositoryFinished(_repository.Id);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Job should not fail on preparation steps")]
        [SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses",
            Justification = "It is anyway thrown implicitly")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "It's not complex")]
        private void DoJob()
        {
            // Lowered here and raised only by SetRepositoriesMaintenanceFinished, so the flag
            // stays false while maintenance is running.
            SetO3ERepositoryMaintainedState(false);
            Phase = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CancellingAllActiveRepositoryTasks, _repository.Name);

            try
            {
                var repositoryRetriever = BackgroundJobRepositoriesRetrieverFactory.Create();

                // Matches any job whose involved repositories include this one, found through the
                // retriever built for this run.
                JobIs criteria = new JobIs(job => repositoryRetriever.GetRepositoriesInvolvedIn(job)
                    .Any(id => id == this.RepositoryId));

                // Only jobs created before this one are halted, so the child jobs added later in
                // DoJob are never matched. Other maintenance jobs are excluded as well, and so is the
                // repository cleaner's index-file delete: its loop ends with its job, and the versions left in
                // its queue would wait for the next one handed to it or the next mount.
                JobIs haltCriteria = JobIs.
                    Active.
                    And(JobIs.CreatedBefore(CreationTime)).
                    And(criteria).
                    AndNot((JobIs.AnyOfTypes<MaintainRepositoryJob, IIndexFileDeleteJob>()));

                // Matching jobs are paused first; the handle is kept so they can be released after
                // the job ends.
                _pausedJobsHandler = BackgroundJobsOrganizer.PauseWhere(
                    haltCriteria,
                    JobRepositoryMaintenanceCancellationTimeout);

                // Jobs that match but cannot pause are cancelled instead, and the job waits for
                // those cancellations up to the same limit.
                BackgroundJobsOrganizer.
                    CancelWhere(haltCriteria.AndNot(JobIs.Pausable)).
                    Wait(JobRepositoryMaintenanceCancellationTimeout);
            }
            catch (Exception ex)
            {
                // Any failure while halting jobs is only logged, so maintenance goes on with those
                // jobs still running.
                Logger.WarnException(ex, "Failed to cancel repository related jobs. They will fail instead");
            }

            if (RecoveryPointsStorage.RepositoryHasRecoveryPoints(RepositoryId))
                //if there are recovery points for this repository we should free them from 
                //probable mounts before we start the repo maintenance
            {
                Phase = RepositoriesLocalization.DisconnectingAllActiveMounts;
                try
                {
                    // Local mounts are dismounted and remote connections dropped; only
                    // InvalidOperationException is tolerated. Any other exception leaves DoJob
                    // before maintenance is marked started.
                    LocalMountService.DismountAllForRepository(RepositoryId);
                    RemoteMountService.DisconnectAllForRepository(RepositoryId);
                }
                catch (InvalidOperationException ex)
                {
                    Logger.WarnException(ex, "Failed to dismount all mounts for repository {0}.", RepositoryId);
                }
            }

            // From here on, the finally block below calls SetRepositoriesMaintenanceFinished; if
            // it is never reached, the continuation covers that case.
            RepositoriesMaintenanceManager.SetMaintenanceRepositoryStarted(_repository.Id);
            // Keeps the first failure. An exception thrown in a finally block replaces the one in
            // flight, so the outer catch rethrows this stored one instead.
            Exception exception = null;
            try
            {
                // Children must exist before the steps below, which look each one up by type; if
                // creation throws, the inner try is never entered and no remount is tried.
                CreateChildJobs();

                try
                {
                    // Any exception from the liveness probe leads to Reanimate; an exception from
                    // Reanimate goes to the catch below like any other step failure.
                    IOcarinaRepository _o3eRepository = _repository as IOcarinaRepository;
                    if (_o3eRepository != null)
                    {
                        try
                        {
                            _o3eRepository.VerifyRepositoryAlive();
                        }
                        catch (Exception)
                        {
                            _o3eRepository.Reanimate();
                        }
                    }

                    // O3EPhantom repositories skip the check here and run it in the finally block,
                    // after mounting and loading recovery points.
                    if (_repository.RepositoryType != RepositoryType.O3EPhantom)
                    {
                        PerformRepositoryIntegrityCheckIfNeeded();
                    }
                    // Sets the state to Completed only after the mount child finishes without
                    // throwing.
                    MountRepository();
                    PerformRecalculateCacheRepositoryIfNeeded();
                    DeleteDuplicateVolumeImagesIfNeeded();
                }
                catch (Exception rootex)
                {
                    // Marks the state Failed so the finally block mounts the repository again. For
                    // example, if the integrity check throws, the state becomes Failed, the mount
                    // child runs, and that first exception is the one thrown at the end.
                    exception = rootex;
                    RepositoryMaintenanceState = RepositoryMaintenanceState.Failed;
                    throw;
                }
                finally
                {
                    try
                    {
                        // On the success path, DeleteDuplicateVolumeImagesIfNeeded has already set
                        // Completed, so the repository is not mounted a second time.
                        if (RepositoryMaintenanceState != RepositoryMaintenanceState.Completed)
                        {
                            MountRepository();
                        }

                        LoadRecoveryPointsIfAny();
                        // Maintenance is marked finished before the Phantom integrity check and
                        // the volume read check, so those two run after the repository is already
                        // flagged finished.
                        SetRepositoriesMaintenanceFinished();
                        if (_repository.RepositoryType == RepositoryType.O3EPhantom)
                        {
                            PerformRepositoryIntegrityCheckIfNeeded();
                        }
                        PerformRepositoryVolumesReadCheckIfNeeded();
                    }
                    catch (AggregateException rootex)
                    {
                        // Flatten merges nested aggregates so the search below sees every inner
                        // exception.
                        var ex = rootex.Flatten();
                        if (ex.InnerExceptions != null && ex.InnerExceptions.Any(e =>
                            e is Contracts.Repositories.Exceptions.RepositoryUsedByAnotherCoreException))
                        {
                            // A repository held by another core takes precedence, and its
                            // aggregate replaces any earlier stored failure. For any other
                            // aggregate, the earlier failure, if there is one, stays the one
                            // rethrown.
                            exception = rootex;
                        }

                        throw;
                    }

                }
            }
            catch
            {
                // Throws the stored root failure when there is one. Otherwise it rethrows whatever
                // reached this catch, including failures from CreateChildJobs or from the finally
                // block.
                if (exception != null)
                    throw exception;

                throw;
            }
        }

        private void WriteCoreSecurityInfo()
        {
            // Only O3EPhantom and O3EDR repositories write security info; every other listed type,
            // and any type not listed, does nothing here.
            switch (_repository.RepositoryType)
            {
                case RepositoryType.Regular:
                case RepositoryType.ReFS:
                case RepositoryType.Vhd:
                case RepositoryType.CAStor:
                    break;
                case RepositoryType.O3EPhantom:
                    O3EPhantomRepositoryService.WriteCoreSecurityInfo(_repository.Id, null, false);
                    break;
                case RepositoryType.O3EDR:
                    O3EDRRepositoryService.WriteCoreSecurityInfo(_repository.Id, null, false);
                    break;
                case RepositoryType.O3E:
                    break;
                case RepositoryType.SharedVhd:
                    break;
                case RepositoryType.S3:
                    break;
                case RepositoryType.SharedVhdx:
                    break;
            }
        }

        private void SetO3ERepositoryMaintainedState(bool isRepositorySuccessfullyMaintained)
        {
            // The two IO3ERepositoryInternal interfaces come from different namespaces, so each is
            // tested on its own. A repository that implements neither is left unchanged.
            global::Replay.Core.Implementation.O3E.IO3ERepositoryInternal o3eRepository = _repository as global::Replay.Core.Implementation.O3E.IO3ERepositoryInternal;
            if (o3eRepository != null)
            {
                o3eRepository.Maintained = isRepositorySuccessfullyMaintained;
            }

            global::Replay.Core.Implementation.O3E.Phantom.IO3ERepositoryInternal o3ePhantomRepository = _repository as global::Replay.Core.Implementation.O3E.Phantom.IO3ERepositoryInternal;
            if (o3ePhantomRepository != null)
            {
                o3ePhantomRepository.Maintained = isRepositorySuccessfullyMaintained;
            }
        }

        private void PerformRepositoryVolumesReadCheckIfNeeded()
        {
            // Prefers a volumes read check child and falls back to a CheckRepositoryReadJob;
            // SingleOrDefault throws if more than one child matches either type.
            IBackgroundJob job = ChildJobs.SingleOrDefault(x => x is IRepositoryVolumesReadCheckJob) as IRepositoryVolumesReadCheckJob
                      ?? (IBackgroundJob)(ChildJobs.SingleOrDefault(x => x is CheckRepositoryReadJob) as CheckRepositoryReadJob);

            if (job != null)
            {
                Phase = RepositoriesLocalization.CheckingRepositoryFileSystem;
                this.RepositoryMaintenanceState = RepositoryMaintenanceState.PerformingVolumesReadCheck;
                job.StartJob();
                ((IProlongedAction)job).Wait();

                var dvmRepository = _repository as IDvmRepository;
                if (dvmRepository != null)
                {
                    // After the check returns without throwing, a DVM repository records the same
                    // CheckSuccessfull value that CreateChildJobs tests, and saves its
                    // configuration.
                    dvmRepository.Configuration.RepositoryCheckState = RepositoryCheckState.CheckSuccessfull;
                    dvmRepository.UpdateConfiguration();
                }
            }
        }

        private void DeleteDuplicateVolumeImagesIfNeeded()
        {
            // This child and the epoch fix below exist only for Regular repositories while
            // ClearDuplicates is set, so both steps are usually skipped.
            var deleteDuplicateVolumeImagesJob =
                ChildJobs.SingleOrDefault(x => x is IDeleteDuplicateVolumeImagesJob) as IDeleteDuplicateVolumeImagesJob;
            if (deleteDuplicateVolumeImagesJob != null)
            {
                Phase = RepositoriesLocalization.DeletingDuplicateVolumeImages;
                deleteDuplicateVolumeImagesJob.StartJob();
                ((IProlongedAction)deleteDuplicateVolumeImagesJob).Wait();
            }

            var fixRepeatedEpochNumbersJob =
                ChildJobs.SingleOrDefault(x => x is IFixRepeatedEpochNumbersJob) as IFixRepeatedEpochNumbersJob;
            if (fixRepeatedEpochNumbersJob != null)
            {
                Phase = RepositoriesLocalization.FixEpochNumbers;
                fixRepeatedEpochNumbersJob.StartJob();
                ((IProlongedAction)fixRepeatedEpochNumbersJob).Wait();
            }

            // Marks the success path complete whether or not either child ran; the finally block
            // in DoJob relies on this to skip the remount.
            RepositoryMaintenanceState = RepositoryMaintenanceState.Completed;

            
            // This setting is read for every repository type, not only for Regular repositories
            // whose children depend on it.
            if (!this.DvmRepositoryService.ReadConfiguration().ClearDuplicates)
            {
                this.Logger.Debug("Check for duplicates task will be skipped");
            }
            else
            {
                // Not awaited: DoJob goes on at once. The task waits until every repository's
                // maintenance has finished before clearing ClearDuplicates, so repositories still
                // being maintained keep seeing the flag.
                Task.Factory.StartNew(() =>
                {
                    this.RepositoriesMaintenanceManager.WaitForMaintenanceOfAllRepositoriesFinished();
                    RepositoryServiceConfiguration config = this.DvmRepositoryService.ReadConfiguration();
                    config.ClearDuplicates = false;
                    this.DvmRepositoryService.WriteConfiguration(config);
                });
            }
        }

        private void LoadRecoveryPointsIfAny()
        {
            // Mirrors needLoadRecoveryPoints in CreateChildJobs. A new Regular repository gives
            // false; a new O3EDR or O3EPhantom repository, or any existing one, gives true.
            var needLoad = !(Request.IsNewlyCreatedRepository
                           && _repository.RepositoryType != RepositoryType.O3EDR && _repository.RepositoryType != global::Replay.Common.Contracts.Repositories.RepositoryType.O3EPhantom);

            if (!needLoad)
                return;

            var job = ChildJobs.SingleOrDefault(x => x is ILoadRecoveryPointsJob) as ILoadRecoveryPointsJob;

            // Reached only if this condition and the one in CreateChildJobs stop agreeing.
            if (job == null)
            {
                throw new InvalidOperationException(RepositoriesLocalization.LoadRecoveryPointsJobShouldBeCreatedAsChildJob);
            }

            Phase = RepositoriesLocalization.LoadingRecoveryPoints;
            RepositoryMaintenanceState = RepositoryMaintenanceState.RecoveringRecoveryPoints;
            job.StartJob();
            ((IProlongedAction)job).Wait();
        }

        private void MountRepository()
        {
            // The mount child is always added by CreateChildJobs, so this lookup fails only if
            // child creation was skipped.
            var job = ChildJobs.SingleOrDefault(x => (x is IMountRepositoryJob)) as IMountRepositoryJob;

            if (job == null)
            {
                throw new InvalidOperationException(RepositoriesLocalization.MountRepositoryJobShouldBeCreatedAsChildJob);
            }

            Phase = Request.RefreshRecoveryPointsCache
                ? RepositoriesLocalization.RebuildingRPsCacheAndMountingRepository
                : RepositoriesLocalization.MountingRepository;

            RepositoryMaintenanceState = RepositoryMaintenanceState.MountingRepository;
            job.StartJob();
            ((IProlongedAction)job).Wait();

            // Reached only when the mount child's wait returns without throwing, so a failed mount
            // leaves the earlier state in place.
            RepositoryMaintenanceState = RepositoryMaintenanceState.Completed;
        }

        private void PerformRepositoryIntegrityCheckIfNeeded()
        {
            // Found by the concrete CheckRepositoryJob type, not by an interface, unlike most
            // lookups here.
            var job = ChildJobs.SingleOrDefault(x => x is CheckRepositoryJob) as CheckRepositoryJob;

            if (job != null)
            {
                Phase = RepositoriesLocalization.CheckingRepositoryFileSystem;
                RepositoryMaintenanceState = RepositoryMaintenanceState.PerformingRepositoryCheck;
                job.StartJob();

                try
                {
                    // Waits on the job directly rather than through IProlongedAction, so failures
                    // arrive as an AggregateException.
                    job.Wait();
                }
                catch (AggregateException ex)
                {
                    // BadRecordsFoundException is only logged. Any other inner exception rethrows
                    // the whole aggregate, and inner exceptions after it are not examined: with
                    // [BadRecords, IOException] the first is logged and the second causes the
                    // rethrow.
                    foreach (Exception e in ex.Flatten().InnerExceptions)
                    {
                        if (e is Contracts.Repositories.Exceptions.BadRecordsFoundException)
                        {
                            Logger.ErrorException(e, "Repository {0} ({1}) contains overlapped records", _repository.Name, _repository.Id);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        private void PerformRecalculateCacheRepositoryIfNeeded()
        {
            // Created only for Regular repositories that have storages to check.
            var job = ChildJobs.SingleOrDefault(x => x is IRecalculateDeduplicationCacheJob) as IRecalculateDeduplicationCacheJob;

            if (job != null)
            {
                Phase = RepositoriesLocalization.RecalculatingDeduplicationCache;
                RepositoryMaintenanceState = RepositoryMaintenanceState.PerformingRepositoryCacheRecalculation;
                job.StartJob();
                ((IProlongedAction)job).Wait();
            }
        }

        private void CreateChildJobs()
        {
            var runRepositoryIntegrityCheckAfterUpgrade = this.CoreSettingsService.ReadConfiguration().RunRepositoryIntegrityCheckAfterUpgrade;
            // True only for a Regular repository whose last check did not succeed, and only while
            // the upgrade setting asks for integrity checks.
            var performFileSystemCheck = _repository.GetInfo().RepositoryCheckState != RepositoryCheckState.CheckSuccessfull &&
                                         runRepositoryIntegrityCheckAfterUpgrade && _repository.RepositoryType == RepositoryType.Regular;
            // A full check requested by the request, or the condition above, widens which storages
            // are chosen; the list is built once so Any() can be called on it more than once.
            var fileSystemIdsForChecking = _repository.GetStoragesToCheck(Request.PerformFullCheck || performFileSystemCheck).ToList();
            var needToPerformCacheCalculation = _repository.RepositoryType == RepositoryType.Regular &&
                                                fileSystemIdsForChecking.Any();
            var performFileSystemsCheckJob = fileSystemIdsForChecking.Any();
            var needLoadRecoveryPoints = (!Request.IsNewlyCreatedRepository
                                         || _repository.RepositoryType == RepositoryType.O3EDR || _repository.RepositoryType == global::Replay.Common.Contracts.Repositories.RepositoryType.O3EPhantom);
            var needLoadO3ERecoveryPoints = Request.PerformFullCheck
                                            && _repository.RepositoryType == global::Replay.Common.Contracts.Repositories.RepositoryType.O3EPhantom;
            // The cast runs only for O3EPhantom repositories because && stops early. The check is
            // scheduled when snapshots cannot load from the fast cache or the last shutdown was
            // dirty.
            bool isO3ERepositoryCheckInitiated =
                _repository.RepositoryType == RepositoryType.O3EPhantom
                && (!((global::Replay.Core.Implementation.O3E.Phantom.IO3ERepositoryInternal)_repository).CanLoadSnapshotsFromFastCache || this.CoreSettingsService.ReadConfiguration().LastShutdownState == CoreDirtyShutdownState.Dirty);
            // With performFileSystemCheck true and no storages returned, a check job is still
            // created, with an empty collection.
            if (performFileSystemsCheckJob || performFileSystemCheck)
            {
                IChildBackgroundJob checkRepositoryFileSystemJob =
                    this.CreateCheckRepositoryFileSystemsJob(fileSystemIdsForChecking);
                this.AddChildJob(checkRepositoryFileSystemJob);
            }

            // Added in every case; MountRepository throws if this child is missing.
            this.AddChildJob(this.CreateMountRepositoryJob());

            if (needToPerformCacheCalculation)
            {
                this.AddChildJob(this.CreateRecalculateCacheRepositoryJob());
            }

            // The duplicate deletion and epoch fix children are created as a pair, and
            // DeleteDuplicateVolumeImagesIfNeeded runs them in that order.
            if (_repository.RepositoryType == RepositoryType.Regular &&
                this.DvmRepositoryService.ReadConfiguration().ClearDuplicates)
            {
                IChildBackgroundJob deleteDuplicateVolumeImagesJob = this.CreateDeleteDuplicatesJob();
                this.AddChildJob(deleteDuplicateVolumeImagesJob);

                IChildBackgroundJob fixRepeatedEpochNumbersJob = this.CreateFixEpochJob();
                this.AddChildJob(fixRepeatedEpochNumbersJob);
            }


            if (needLoadRecoveryPoints)
            {
                IChildBackgroundJob loadRecoveryPointsJob = CreateLoadRecoveryPointsJob();
                AddChildJob(loadRecoveryPointsJob);
            }

            // The snapshot read check follows the same condition as performFileSystemCheck, so it
            // only applies to Regular repositories.
            if (performFileSystemCheck)
            {
                IChildBackgroundJob checkRepositoryVolumesJob = CreateRepositoryVolumesReadCheckJob(ReadCheckTargets.Snapshots);
                AddChildJob(checkRepositoryVolumesJob);
            }

            // A full check on O3EPhantom takes a read check; otherwise the integrity check may run
            // instead. At most one of the two is added.
            if (needLoadO3ERecoveryPoints)
            {
                IChildBackgroundJob checkRepositoryIntegrityJob = CreateCheckRepositoryReadJob();
                AddChildJob(checkRepositoryIntegrityJob);
            }
            else if(isO3ERepositoryCheckInitiated)
            {
                IChildBackgroundJob checkRepositoryIntegrityJob = CreateCheckRepositoryIntegrityJob();
                AddChildJob(checkRepositoryIntegrityJob);
            }

            IOcarinaRepository ocarinaRepository = _repository as IOcarinaRepository;

            // Whenever either O3E check is scheduled, snapshots are no longer loaded from the fast
            // cache.
            if (ocarinaRepository != null && (needLoadO3ERecoveryPoints || isO3ERepositoryCheckInitiated))
            {
                ocarinaRepository.CanLoadSnapshotsFromFastCache = false;
            }
        }

        private IChildBackgroundJob CreateDeleteDuplicatesJob()
        {
            var request = new DeleteDuplicateVolumeImagesJobRequest
            {
                RepositoryId = _repository.Id
            };
            // Setting the parent ties the child to this job; the same is done for every child
            // built below.
            request.ParentBackgroundJob = this;
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateFixEpochJob()
        {
            var request = new FixRepeatedEpochNumbersJobRequest
            {
                RepositoryId = _repository.Id
            };
            request.ParentBackgroundJob = this;
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateCheckRepositoryFileSystemsJob(IEnumerable<Guid> fileSystemsToCheck)
        {
            var request = new CheckRepositoryRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id,
                RepositoryFileSystemIdCollection = new RepositoryFileSystemIdCollection(fileSystemsToCheck)
            };
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateCheckRepositoryIntegrityJob()
        {
            var request = new CheckRepositoryRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id
            };
            // Built as the concrete CheckRepositoryJob, which is the type
            // PerformRepositoryIntegrityCheckIfNeeded looks for.
            return BackgroundJobInstanceBuilder.CreateJob<CheckRepositoryJob>(request);
        }

        private IChildBackgroundJob CreateRecalculateCacheRepositoryJob()
        {
            var request = new RecalculateDeduplicationCacheRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id
            };
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateLoadRecoveryPointsJob()
        {
            var request = new LoadRecoveryPointsJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id,
                RepositoryName = _repository.Name
            };
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateMountRepositoryJob()
        {
            // The refresh and new-repository flags are passed through from this job's request, so
            // the mount child sees the same choices.
            var request = new MountRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id,
                RefreshRecoveryPointsCache = Request.RefreshRecoveryPointsCache,
                IsNewlyCreatedRepository = Request.IsNewlyCreatedRepository,
                RepositoryName = _repository.Name
            };
            return (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
        }

        private IChildBackgroundJob CreateRepositoryVolumesReadCheckJob(ReadCheckTargets checkTargets)
        {
            // Uses Request.RepositoryId rather than _repository.Id; InitializeJobInternal looks up
            // _repository by that same id.
            RepositoryVolumesReadCheckJobRequest request = new RepositoryVolumesReadCheckJobRequest
            {
                RepositoryId = Request.RepositoryId,
                Targets = checkTargets,
                ReadCheckMode = ReadCheckMode.FindBrokenFiles,
                NullifyAbsentRecords = false
            };
            request.ParentBackgroundJob = this;

            IRepositoryVolumesReadCheckJob checkJob = this.BackgroundJobInstanceBuilder.CreateJob<IRepositoryVolumesReadCheckJob>(request);
            // Total work is computed at creation, before the job is added as a child and long
            // before DoJob starts it.
            checkJob.CalculateTotalWork();
            return checkJob;
        }

        private IChildBackgroundJob CreateCheckRepositoryReadJob()
        {
            CheckRepositoryReadRequest request = new CheckRepositoryReadRequest
            {
                RepositoryId = Request.RepositoryId
            };
            request.ParentBackgroundJob = this;

            // Created through the ICheckRepositoryJob interface;
            // PerformRepositoryVolumesReadCheckIfNeeded looks for the concrete
            // CheckRepositoryReadJob type.
            ICheckRepositoryJob checkJob = this.BackgroundJobInstanceBuilder.CreateJob<ICheckRepositoryJob>(request);
            return checkJob;
        }
    }
}
