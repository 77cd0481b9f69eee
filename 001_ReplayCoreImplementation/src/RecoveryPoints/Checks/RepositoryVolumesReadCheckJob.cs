/*
 * Read-checks every volume image stored in one repository, in parallel, and fails the job if any
 * image has broken records or could not be read. InitializeJobInternal loads the images and builds
 * a detailed summary only when the repository is maintained; otherwise DoJobInternal loads them
 * itself. For DVM repositories all checks share one initialized reference counter. Progress is in
 * bytes: each image's record callback is turned into bytes and added under a lock, while
 * CalculateTotalWork sets the total to the sum of image sizes. A bad image in IgnoreBadImages mode
 * cancels the remaining checks through a linked token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    [SuppressMessage(
        "Microsoft.Design",
         "CA1063:ImplementIDisposableCorrectly",
         Justification = "It is correct")]
    [BackgroundJobStaticInfo(
        BackgroundJobType.RepositoryVolumesIntegrityCheck,
        JobProgressUnitName = "bytes",
        IsCancelable = true)]
    public sealed class RepositoryVolumesReadCheckJob : ChildBackgroundJob, IRepositoryVolumesReadCheckJob
    {
        /// <summary>
        /// Bytes credited for each record reported by the checker's progress callback.
        /// </summary>
        private const uint DefaultBlockSize = 8192;

        /// <summary>
        /// Stays null until InitializeJobInternal finds the repository maintained or DoJobInternal
        /// loads it.
        /// </summary>
        private List<IVolumeImage> _volumeImages;

        /// <summary>
        /// Serializes Progress updates coming from the parallel image checks.
        /// </summary>
        private readonly object _progressLock = new object();

        private ICheckJobHelper _helper;

        public RepositoryVolumesReadCheckJob(RepositoryVolumesReadCheckJobRequest request)
            : base(request)
        {
        }

        public new RepositoryVolumesReadCheckJobRequest Request => (RepositoryVolumesReadCheckJobRequest)base.Request;

        [ExternalDependency]
        public IVolumeImageChecker VolumeImageChecker { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckHelperFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IRepositoriesProvider RepositoriesProvider { get; set; }

        [ExternalDependency]
        public IReferenceCountStorageFactory ReferenceCountStorageFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        [ExternalDependency]
        public IDvmRepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        protected override Action JobActionInternal => DoJobInternal;

        /// <summary>
        /// Sums the image sizes, so images of 4096 and 8192 bytes give 12288; while the image list
        /// is still null, TotalWork is left untouched.
        /// </summary>
        public void CalculateTotalWork()
        {
            if (_volumeImages != null)
            {
                TotalWork = _volumeImages.Aggregate<IVolumeImage, ulong>(0, (current, volumeImage) => current + volumeImage.Size);
            }
        }

        protected override void InitializeJobInternal()
        {
            var checkTargetNames = new List<string>();
            // The Data and Keys flags are independent; with both set, the summary lists them in
            // that order, joined by a comma.
            if (Request.Targets.HasFlag(ReadCheckTargets.Data))
            {
                checkTargetNames.Add(RecoveryPointsLocalization.Data);
            }

            if (Request.Targets.HasFlag(ReadCheckTargets.Keys))
            {
                checkTargetNames.Add(RecoveryPointsLocalization.Keys);
            }

            // Only this branch creates the helper and the image list; in the other branch both
            // stay null and the summary is the generic one.
            if (RepositoriesMaintenanceManager.IsRepositoryMaintained(Request.RepositoryId))
            {
                _helper = CheckHelperFactory.Create(Id);
                _volumeImages = RecoveryPointsProvider.FindVolumeImages(image => image.RepositoryId == Request.RepositoryId).ToList();
                var recoveryPointsCount = _volumeImages.Select(x => x.RecoveryPointId).Distinct().Count();
                Summary = SafeFormatter.Format(
                    RecoveryPointsLocalization.Culture,
                    RecoveryPointsLocalization.CheckingVolumeImagesByReadOnRecoveryPoint,
                    string.Join(", ", checkTargetNames),
                    recoveryPointsCount,
                    _helper.GetVolumeNamesForSummary(_volumeImages, "Read check"));
            }
            else
            {
                Summary = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CheckingVolumeImagesByRead);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I agree")]
        private void DoJobInternal()
        {
            // Link this job cancellation token with caller cancellation token.
            // We need this for disabling check if one of the volume images is corrupted.
            using (var cancellationTokenSource = CancellationToken.CreateLinkedSource())
            {
                // Covers the unmaintained case, where InitializeJobInternal loaded nothing.
                if (_volumeImages == null)
                {
                    _volumeImages = RecoveryPointsProvider.FindVolumeImages(image => image.RepositoryId == Request.RepositoryId).ToList();
                }

                using (var reports = new ConcurrentList<VolumeImageCheckReport>())
                {
                    var repository = RepositoriesProvider.AllRepositories[Request.RepositoryId];
                    // Only DVM repositories get a reference counter. Its storage files go under
                    // the integrity-check metadata path from the repository configuration, and
                    // Initialize runs before any image is checked.
                    if (repository.RepositoryType == RepositoryType.Dvm)
                    {
                        var dvmRepository = (IDvmRepositoryInternal)repository;

                        var refStorageConfig = ReferenceStorageConfiguration.Default;
                        refStorageConfig.FileStoragesPath = RepositoryService.ReadConfiguration().IntegrityCheckMetadataPath;

                        using (var referenceCounter = new ReferenceCounter(dvmRepository, refStorageConfig, ReferenceCountStorageFactory))
                        {
                            referenceCounter.Initialize();

                            CheckVolumeImages(reports, cancellationTokenSource, referenceCounter);
                        }
                    }
                    else
                    {
                        // Other repository types are checked without a reference counter.
                        CheckVolumeImages(reports, cancellationTokenSource);
                    }

                    // throw error if there are vi with failed records
                    var failedIntegrityImages = reports.Where(r => r.FailedDvmRecordReports.Any()).ToArray();
                    // Broken records are reported before read failures, so when both kinds exist,
                    // only this exception is thrown. The count is of reports, while the listed
                    // names are de-duplicated.
                    if (failedIntegrityImages.Any())
                    {
                        throw new RecoveryPointCheckException(SafeFormatter.Format(
                                                              RecoveryPointsLocalization.Culture,
                                                              RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound,
                                                              failedIntegrityImages.Count(),
                                                              string.Join(", ", failedIntegrityImages.Select(r => r.VolumeImageDisplayName).Distinct())));
                    }

                    // throw error if there are vi with failed to read blocks
                    var failedToReadImages = reports.Where(r => r.FailedDvmRecordReports.Any() == false && r.CheckException != null).ToArray();
                    if (failedToReadImages.Any())
                    {
                        // An image counted here has no broken records but carries a check
                        // exception; the server exception inside each one goes into the
                        // AggregateException.
                        throw new RecoveryPointCheckException(
                            SafeFormatter.Format(
                                RecoveryPointsLocalization.Culture,
                                RecoveryPointsLocalization.FailedToReadCheckOneOrMoreVolumeImages,
                                failedToReadImages.Count(),
                                string.Join(", ", failedToReadImages.Select(x => x.VolumeImageDisplayName).Distinct())),
                            new AggregateException(
                                failedToReadImages.Select(r => r.CheckException.ServerException.Exception)));
                    }

                    // Reached only when no report shows broken records or a read failure.
                    Progress = TotalWork;
                }
            }
        }

        private void CheckVolumeImages(ConcurrentList<VolumeImageCheckReport> reports, CancellationTokenSource cancellationTokenSource, ReferenceCounter referenceCounter = null)
        {
            // Uses the linked source's token, so the cancel issued for a bad image stops this loop
            // as job cancellation does.
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationTokenSource.Token,
                MaxDegreeOfParallelism = (int)RecoveryPointsService.GetRecoveryPointsCheckSettings().MaxParallelStreamsForReadCheck
            };
            try
            {
                Parallel.ForEach(_volumeImages, parallelOptions, image => CheckVolumeImage(image, referenceCounter, reports, cancellationTokenSource));
            }
            catch (OperationCanceledException)
            {
                // We should throw OperationCanceledException
                // if we canceled whole job.
                // We should not throw OperationCanceledException
                // if we stopped read check because of a bad image
                // in IgnoreBadImages mode.
                if (Request.ReadCheckMode == ReadCheckMode.AbortOnBadImage
                    || !reports.Any(report => report.FailedDvmRecordReports.Any()))
                {
                    // The exception is rethrown in AbortOnBadImage mode, or when no report has
                    // broken records. Otherwise it is swallowed, and DoJobInternal then raises the
                    // broken-records exception instead.
                    throw;
                }
            }
        }

        private void CheckVolumeImage(IVolumeImage volumeImage, ReferenceCounter referenceCounter, ConcurrentList<VolumeImageCheckReport> reports, CancellationTokenSource cancellationTokenSource)
        {
            // Records already credited for this image. The callback receives a running total, so
            // only the growth is added: calls with 10 and then 25 add 81920 and then 122880 bytes,
            // and a repeated or lower value adds nothing.
            ulong lastProgressInRecords = 0;

            var report = VolumeImageChecker.CheckVolumeImage(volumeImage, Request.Targets, cancellationTokenSource.Token, Request.ReadCheckMode,
                progressInRecords =>
                {
                    if (progressInRecords > lastProgressInRecords)
                    {
                        lock (_progressLock)
                        {
                            Progress += (progressInRecords - lastProgressInRecords) * DefaultBlockSize;
                        }

                        lastProgressInRecords = progressInRecords;
                    }
                }, referenceCounter);

            // Every report is kept, failed ones included, for the checks DoJobInternal makes after
            // the loop.
            reports.Add(report);

            if (report.FailedDvmRecordReports.Any())
            {
                Logger.Warn("Volume image integrity check has failed with the following result:\n{0}", report);

                if (Request.ReadCheckMode == ReadCheckMode.IgnoreBadImages)
                {
                    // Stop this job if IgnoreBadImages checkmode used.
                    cancellationTokenSource.Cancel();
                }
            }

            // Nullifying is given the job's own token rather than the linked one, so the bad-image
            // cancel above does not stop it.
            if (Request.NullifyAbsentRecords)
            {
                if (report.FailedDvmRecordReports.Any())
                {
                    Logger.Debug("Nullify absent records in volume image {0}", volumeImage.DisplayName);
                    NullifyAbsentRecordsInVolumeImage(volumeImage, report, CancellationToken);
                }
            }
        }

        private void NullifyAbsentRecordsInVolumeImage(IVolumeImage volumeImage, VolumeImageCheckReport volumeImageCheckReport,
            CancellationToken cancellationToken)
        {
            // Hands the image and its failed report to the checker, under the token the caller
            // passes in.
            VolumeImageChecker.NullifyAbsentRecordsInVolumeImage(volumeImage, volumeImageCheckReport, cancellationToken);
        }
    }
}
