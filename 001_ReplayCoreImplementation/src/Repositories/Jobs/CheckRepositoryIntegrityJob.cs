/*
 * Checks one repository's integrity by running a fixed sequence of child background jobs under one
 * parent job. InitializeJobInternal picks the repository and builds the children: five for a DVM
 * repository (file-system check, mount and cache rebuild, recovery-point load, dedupe-cache
 * recalculation, volume read check) and three for any other (read check, mount, load).
 * DoJobInternal then cancels competing jobs on the repository, drops its mounts, and runs each
 * phase by child type in order. Phases share _firstException, so a failure does not stop later
 * phases and only the first error is rethrown at the end.
 */
namespace Replay.Core.Implementation.Repositories.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Mounts;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Checks;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Repositories.Exceptions;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.DatabaseChecks;
    using Replay.Core.Implementation.RecoveryPoints;
    using Replay.Core.Implementation.RecoveryPoints.Checks;
    using Replay.Localization.Base.Contracts;
    using Replay.Core.Contracts.O3E;
    using O3EContracts = Replay.Core.Contracts.O3E.Phantom;
    
    [SuppressMessage(
        "Microsoft.Design",
        "CA1063:ImplementIDisposableCorrectly",
        Justification = "it's correct")]
    [BackgroundJobStaticInfo(BackgroundJobType.CheckRepositoryIntegrity, IsCancelable = true, JobProgressUnitName = "percent")]
    public class CheckRepositoryIntegrityJob : ParentBackgroundJob, ICheckRepositoryIntegrityJob
    {
        /// <summary>
        /// Created in InitializeJobInternal from this job's Id; DoJobInternal uses it only to build
        /// the read-check phase text.
        /// </summary>
        private ICheckJobHelper _checkJobHelper;
        /// <summary>
        /// Looked up by Request.RepositoryId in InitializeJobInternal, which must run before
        /// DoJobInternal or Cancel rely on it.
        /// </summary>
        private IRepository _repository;
        /// <summary>
        /// First exception from any phase; SafetyPerformJob sets it only while it is still null, so
        /// later failures are dropped.
        /// </summary>
        private Exception _firstException;

        public CheckRepositoryIntegrityJob(CheckRepositoryIntegrityJobRequest request)
            :base(request)
        {  
        }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }

        [ExternalDependency]
        public IRemoteMountService RemoteMountService { get; set; }
        
        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }
        
        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }
        
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckHelperFactory { get; set; }

        [ExternalDependency]
        public IRepositoryJobHelper RepositoryJobHelper { get; set; }
        
        public new CheckRepositoryIntegrityJobRequest Request
        {
            // Narrows the base request to the type given to the constructor.
            get { return (CheckRepositoryIntegrityJobRequest)base.Request; }
        }

        public Guid RepositoryId
        {
            get { return Request.RepositoryId; }
        }

        protected override Action JobActionInternal
        {
            // The work the base job runs once initialization has built the child jobs.
            get { return DoJobInternal; }
        }

        public override void Cancel()
        {
            // Only the repository check child is cancelled directly, and only if it is cancelable
            // and not yet done.
            IChildBackgroundJob cacheBackgroundJob = ChildJobs.FirstOrDefault(x => x is ICheckRepositoryJob);
            if (cacheBackgroundJob != null && cacheBackgroundJob.IsCancelable)
            {
                if (!cacheBackgroundJob.IsDone)
                {
                    cacheBackgroundJob.Cancel();
                }
            }

            // Waits for the mount, load and check children, so base.Cancel runs only after they
            // end; the dedupe and read-check children are not waited on here.
            Task[] tasks = ChildJobs
                .Where(childJob =>
                    childJob is IMountRepositoryJob
                    || childJob is ILoadRecoveryPointsJob 
                    || childJob is ICheckRepositoryJob)
                .Select(childJob => childJob.Task)
                .ToArray();

            try
            {
                Task.WaitAll(tasks);
            }
            catch (AggregateException e)
            {
                // A wait that failed because of cancellation is expected here, so the error is
                // logged only if no OperationCanceledException is among the flattened inner
                // exceptions.
                if(!e.Flatten().InnerExceptions.Any(x => x is OperationCanceledException))
                {
                    Logger.ErrorException(e, "Exception occurred during job cancellation");
                }
            }

            base.Cancel();
        }

        protected override void InitializeJobInternal()
        {
            _checkJobHelper = CheckHelperFactory.Create(Id);
            _repository = RepositoriesProvider.AllRepositories[Request.RepositoryId];

            // A DVM repository gets the full five-job sequence; any other repository gets the
            // read-check sequence, which asserts that it is an O3E repository.
            var dvmRepository = _repository as IDvmRepository;
            if (dvmRepository != null)
            {
                CreateChildJobs();
            }
            else
            {
                CreateO3EChildJobs();
            }

            Summary = SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.CheckingRepositoryIntegrity, _repository.Name);
        }

        private void DoJobInternal()
        {
            // Runs before anything else touches the repository, passing this job's creation time
            // and its own type.
            RepositoryJobHelper.CancelAllActiveRepositoryJobs(_repository.Id, CreationTime, JobIs.OfType<CheckRepositoryIntegrityJob>());

            try
            {
                // Mounts are dropped before maintenance starts; an InvalidOperationException from
                // either call is only logged, while any other exception ends the job before
                // maintenance is marked started.
                LocalMountService.DismountAllForRepository(_repository.Id);
                RemoteMountService.DisconnectAllForRepository(_repository.Id);
            }
            catch (InvalidOperationException e)
            {
                Logger.WarnException(e, "Failed to dismount all mounts for repository {0}.", _repository.Id);
            }

            // Maintenance covers only the file-system check, mount and recovery-point load; it is
            // marked finished before the dedupe and read-check phases.
            RepositoriesMaintenanceManager.SetMaintenanceRepositoryStarted(_repository.Id);
            SafetyPerformJob<ICheckRepositoryJob>(RepositoriesLocalization.CheckingRepositoryFileSystem);
            SafetyPerformJob<IMountRepositoryJob>(RepositoriesLocalization.RebuildingRPsCacheAndMountingRepository);
            SafetyPerformJob<ILoadRecoveryPointsJob>(RepositoriesLocalization.LoadingRecoveryPoints);

            RepositoriesMaintenanceManager.SetMaintenanceRepositoryFinished(_repository.Id);
            // Phases whose child type was never created do nothing: for a non-DVM repository this
            // phase and the read-check phase are skipped.
            SafetyPerformJob<IRecalculateDeduplicationCacheJob>(RepositoriesLocalization.VerifyingDedupeCache);

            // Counts distinct recovery points among this repository's volume images, e.g. images
            // (RP1, C:), (RP1, D:), (RP2, C:) give a count of 2.
            List<IVolumeImage> volumeImagesInRepository = RecoveryPointsProvider.VolumeImages.Where(image => image.RepositoryId == _repository.Id).ToList();
            var recoveryPointsCount = volumeImagesInRepository.Select(image => image.RecoveryPointId).Distinct().Count();
            // The phase text is built even when no read-check child exists, in which case
            // PerformJob never shows it.
            string phase = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CheckingVolumeImagesByRead,
                RecoveryPointsLocalization.Keys, recoveryPointsCount, _checkJobHelper.GetVolumeNamesForSummary(volumeImagesInRepository, "Read check"));
            SafetyPerformJob<IRepositoryVolumesReadCheckJob>(phase);

            //set progress to 100%
            Progress = TotalWork;

            // Reached after every phase has run; progress is already at 100% when the first stored
            // failure is thrown.
            if (_firstException != null)
            {
                throw _firstException;
            }

            // Only a run with no failed phase records NoProblemsFound, and only DVM repositories
            // store that state.
            IDvmRepository dvmRepository = _repository as IDvmRepository;
            if (dvmRepository != null)
            {
                dvmRepository.Configuration.RepositoryCheckState = RepositoryCheckState.NoProblemsFound;
                dvmRepository.UpdateConfiguration();
            }
        }

        [SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception stored in variable")]
        private void SafetyPerformJob<T>(string phase)
        {
            try
            {
                PerformJob<T>(phase);
            }
            catch (Exception e)
            {
                if (_firstException == null)
                {
                    _firstException = e;
                }
            }
        }

        private void PerformJob<T>(string phase)
        { 
            // Picks children by type, so a phase with no matching child leaves Phase unchanged and
            // does nothing.
            List<IChildBackgroundJob> jobs = ChildJobs.Where(backgroundJob => backgroundJob is T).ToList();

            if (jobs.Any())
            {
                Phase = phase;
                // Every matching child is started before any is waited on; a child whose task has
                // already completed is not started again.
                jobs.ForEach(job =>
                {
                    if (!job.Task.IsCompleted)
                    {
                        job.StartJob();
                    }
                });
                // Waits in list order; the first failing wait rethrows and ends the loop, so later
                // children in the list are not waited on.
                jobs.ForEach(job =>
                {
                    try
                    {
                        job.Wait();
                    }
                    catch (AggregateException e)
                    {
                        Exception exc = e.GetBaseException();
                        // These three base exceptions mean inconsistent data and are replaced by
                        // one RepositoryCorruptionException; any other failure rethrows the
                        // original AggregateException.
                        if (exc is RecoveryPointCheckException
                            || exc is BadRecordsFoundException
                            || exc is InvalidReferenceCountsException)
                        {
                            Logger.ErrorException(e, "Potential data inconsistency was identified");
                            throw new RepositoryCorruptionException(RepositoriesLocalization.DataInconsistencyInTheRepository);
                        }
                        throw;
                    }
                });
            }
        }

        /// <summary>
        /// The order of addition matches the phase order in DoJobInternal, although phases are run
        /// by type, not by position.
        /// </summary>
        private void CreateChildJobs()
        {
            AddCheckRepositoryJob();
            AddMountRepositoryJob();
            AddLoadRecoveryPointsJob();
            AddFixDedupeCacheJob();
            AddCheckRepositoryRecoveryPointsJob();
        }

        /// <summary>
        /// No dedupe-cache or volume read-check child is added, so those phases are skipped for
        /// this repository.
        /// </summary>
        private void CreateO3EChildJobs()
        {
            AddCheckRepositoryReadJob();
            AddMountRepositoryJob();
            AddLoadRecoveryPointsJob();
        }

        private void AddCheckRepositoryRecoveryPointsJob()
        {
            // Targets of None falls back to VolumeImages, and every recovery point is checked.
            var repositoryVolumesReadCheckJobRequest = new RepositoryVolumesReadCheckJobRequest()
            {
                RepositoryId = Request.RepositoryId,
                Targets = Request.Targets != ReadCheckTargets.None ? Request.Targets : ReadCheckTargets.VolumeImages,
                ReadCheckMode = ReadCheckMode.CheckAllRps,
                NullifyAbsentRecords = false,
                ParentBackgroundJob = this
            };

            var checkRepositoryJob = BackgroundJobInstanceBuilder.CreateJob<IRepositoryVolumesReadCheckJob>(repositoryVolumesReadCheckJobRequest);

            // Total work is calculated before the child is added to this job.
            checkRepositoryJob.CalculateTotalWork();
            AddChildJob(checkRepositoryJob);
        }

        private void AddFixDedupeCacheJob()
        {
            // Creates the child that the dedupe-cache phase (IRecalculateDeduplicationCacheJob)
            // waits on.
            var recalculateDedupeCacheRequest = new RecalculateDeduplicationCacheRequest { ParentBackgroundJob = this, RepositoryId = Request.RepositoryId };
            IChildBackgroundJob job = (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(recalculateDedupeCacheRequest);
            AddChildJob(job);
        }

        private void AddLoadRecoveryPointsJob()
        {
            // Carries the repository name as well as its id, read from _repository at
            // initialization.
            var request = new LoadRecoveryPointsJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id,
                RepositoryName = _repository.Name
            };

            IChildBackgroundJob job = (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }

        private void AddMountRepositoryJob()
        {
            // Creates the child for the phase that rebuilds the recovery-point cache and mounts
            // the repository.
            var request = new MountRepositoryJobRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id,
                RepositoryName = _repository.Name
            };

            IChildBackgroundJob job = (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }

        private void AddCheckRepositoryJob()
        {
            var request = new CheckRepositoryRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id
            };

            // Passes the ids of the DVM repository's file configurations; this method is called
            // only on the DVM path, so the cast succeeds there.
            var dvmRepository = _repository as IDvmRepository;
            if (dvmRepository != null)
            {
                var ids = dvmRepository.Configuration.FileConfigurations.Select(x => x.Id).ToList();
                request.RepositoryFileSystemIdCollection = new RepositoryFileSystemIdCollection(ids);
            }
            
            IChildBackgroundJob job = (IChildBackgroundJob) BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }

        private void AddCheckRepositoryReadJob()
        {
            var request = new CheckRepositoryReadRequest
            {
                ParentBackgroundJob = this,
                RepositoryId = _repository.Id
            };

            // Accepts either of the two O3E repository interfaces; for any other type Trace.Assert
            // reports a failure, and the child job is still created afterwards.
            if (!(_repository is O3EContracts.IO3ERepository
                || _repository is Replay.Core.Contracts.O3E.IO3ERepository))
            {
                System.Diagnostics.Trace.Assert(false, "Something went terribly wrong!");
            }

            IChildBackgroundJob job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }
    }
}
