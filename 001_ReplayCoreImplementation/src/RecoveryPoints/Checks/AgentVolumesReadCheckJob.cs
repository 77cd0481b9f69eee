/*
 * A child background job that read-checks a list of volume images in parallel through the volume
 * image checker, sharing a cancellation source linked to the job's token. Reports from all workers
 * are gathered in a concurrent list. After the loop, images with broken records fail the job
 * first, and otherwise images that only failed to read fail it. Record counts per image become an
 * estimated byte progress under a lock, and progress is set to the full total once every check
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary>
    /// Reads the volume images of an agent given by its recovery points check, in parallel, and reports images with
    /// broken records or read failures. Progress is counted in bytes, estimated from the records read. Unlike the
    /// check of a whole repository, no reference counts are checked: only a part of the repository's images is read.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Design",
         "CA1063:ImplementIDisposableCorrectly",
         Justification = "It is correct")]
    [BackgroundJobStaticInfo(
        BackgroundJobType.AgentVolumesReadCheck,
        JobProgressUnitName = "bytes",
        IsCancelable = true)]
    public sealed class AgentVolumesReadCheckJob : ChildBackgroundJob, IAgentVolumesReadCheckJob
    {
        /// <summary>
        /// Bytes credited per record read, turning record progress into the byte unit of the job.
        /// </summary>
        private const uint DefaultBlockSize = 8192;

        /// <summary>
        /// Guards Progress, which the parallel workers update concurrently.
        /// </summary>
        private readonly object _progressLock = new object();

        private ICheckJobHelper _helper;

        public AgentVolumesReadCheckJob(AgentVolumesReadCheckJobRequest request)
            : base(request)
        {
        }

        public new AgentVolumesReadCheckJobRequest Request => (AgentVolumesReadCheckJobRequest)base.Request;

        [ExternalDependency]
        public IVolumeImageChecker VolumeImageChecker { get; set; }

        [ExternalDependency]
        public ICheckJobHelperFactory CheckHelperFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsService RecoveryPointsService { get; set; }

        protected override Action JobActionInternal => DoJobInternal;

        public void CalculateTotalWork()
        {
            // Total work in bytes is the sum of image sizes; images of 2 GB and 1 GB give 3 GB.
            TotalWork = Request.VolumeImages.Aggregate<IVolumeImage, ulong>(0, (current, volumeImage) => current + volumeImage.Size);
        }

        protected override void InitializeJobInternal()
        {
            var checkTargetNames = new List<string>();
            if (Request.Targets.HasFlag(ReadCheckTargets.Data))
            {
                checkTargetNames.Add(RecoveryPointsLocalization.Data);
            }

            if (Request.Targets.HasFlag(ReadCheckTargets.Keys))
            {
                checkTargetNames.Add(RecoveryPointsLocalization.Keys);
            }

            // When neither Data nor Keys is set, the raw enum value is shown so the summary still
            // names a target.
            if (!checkTargetNames.Any())
            {
                checkTargetNames.Add(Request.Targets.ToString());
            }

            // The helper supplies the volume names for the summary and is released in Dispose.
            _helper = CheckHelperFactory.Create(Id);
            Summary = SafeFormatter.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.CheckingVolumeImagesByReadOnRecoveryPoint,
                string.Join(", ", checkTargetNames),
                Request.VolumeImages.Select(x => x.RecoveryPointId).Distinct().Count(),
                _helper.GetVolumeNamesForSummary(Request.VolumeImages, "Read check"));
        }

        protected override void Dispose(bool disposing)
        {
            if (_helper != null)
            {
                _helper.Dispose();
                _helper = null;
            }

            base.Dispose(disposing);
        }

        private void DoJobInternal()
        {
            // A bad image in IgnoreBadImages mode cancels the linked source, which stops the remaining images.
            using (var cancellationTokenSource = CancellationToken.CreateLinkedSource())
            using (var reports = new ConcurrentList<VolumeImageCheckReport>())
            {
                // The worker count is read from the check settings on each run. The linked token
                // lets one bad image stop the loop without cancelling the job itself.
                var parallelOptions = new ParallelOptions
                {
                    CancellationToken = cancellationTokenSource.Token,
                    MaxDegreeOfParallelism = (int)RecoveryPointsService.GetRecoveryPointsCheckSettings().MaxParallelStreamsForReadCheck
                };

                try
                {
                    Parallel.ForEach(Request.VolumeImages, parallelOptions, image => CheckVolumeImage(image, reports, cancellationTokenSource));
                }
                catch (OperationCanceledException)
                {
                    // Cancelling the whole job ends it; stopping on a bad image in IgnoreBadImages mode reports the image below.
                    if (Request.ReadCheckMode == ReadCheckMode.AbortOnBadImage
                        || !reports.Any(report => report.FailedDvmRecordReports.Any()))
                    {
                        // Swallowed only outside AbortOnBadImage mode and only when at least one
                        // report has broken records; in that case the results below decide the
                        // outcome.
                        throw;
                    }
                }

                // Broken records take precedence: when any image has them, read failures of other
                // images are not reported in the same exception.
                var failedIntegrityImages = reports.Where(r => r.FailedDvmRecordReports.Any()).ToArray();
                if (failedIntegrityImages.Any())
                {
                    throw new RecoveryPointCheckException(SafeFormatter.Format(
                        RecoveryPointsLocalization.Culture,
                        RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound,
                        failedIntegrityImages.Count(),
                        string.Join(", ", failedIntegrityImages.Select(r => r.VolumeImageDisplayName).Distinct())));
                }

                // Read failures count only for images without broken records that carry a check
                // exception; their server exceptions become the inner exceptions.
                var failedToReadImages = reports.Where(r => !r.FailedDvmRecordReports.Any() && r.CheckException != null).ToArray();
                if (failedToReadImages.Any())
                {
                    throw new RecoveryPointCheckException(
                        SafeFormatter.Format(
                            RecoveryPointsLocalization.Culture,
                            RecoveryPointsLocalization.FailedToReadCheckOneOrMoreVolumeImages,
                            failedToReadImages.Count(),
                            string.Join(", ", failedToReadImages.Select(x => x.VolumeImageDisplayName).Distinct())),
                        new AggregateException(failedToReadImages.Select(r => r.CheckException.ServerException.Exception)));
                }

                // Progress is only estimated from records during the run, so it is set to the
                // exact total here once no image failed.
                Progress = TotalWork;
            }
        }

        private void CheckVolumeImage(IVolumeImage volumeImage, ConcurrentList<VolumeImageCheckReport> reports, CancellationTokenSource cancellationTokenSource)
        {
            // For this image, the record count already credited; the callback adds only the
            // increase.
            ulong lastProgressInRecords = 0;

            var report = VolumeImageChecker.CheckVolumeImage(volumeImage, Request.Targets, cancellationTokenSource.Token, Request.ReadCheckMode,
                progressInRecords =>
                {
                    // Only increases are credited: counts going 0, 5, 7 add 5*8192 = 40960 and
                    // then 2*8192 = 16384 bytes, and a repeated or lower count adds nothing.
                    if (progressInRecords > lastProgressInRecords)
                    {
                        lock (_progressLock)
                        {
                            Progress += (progressInRecords - lastProgressInRecords) * DefaultBlockSize;
                        }

                        lastProgressInRecords = progressInRecords;
                    }
                });

            // Every report is kept, good or bad, for the checks after the loop.
            reports.Add(report);

            if (report.FailedDvmRecordReports.Any())
            {
                Logger.Warn("Volume image integrity check has failed with the following result:\n{0}", report);

                if (Request.ReadCheckMode == ReadCheckMode.IgnoreBadImages)
                {
                    // Cancels only the linked source, so the other images stop while the job's own
                    // token stays uncancelled.
                    cancellationTokenSource.Cancel();
                }

                if (Request.NullifyAbsentRecords)
                {
                    Logger.Debug("Nullify absent records in volume image {0}", volumeImage.DisplayName);
                    // Uses the job's token rather than the linked one, which may have been
                    // cancelled just above, so nullifying still runs after the loop is stopped.
                    VolumeImageChecker.NullifyAbsentRecordsInVolumeImage(volumeImage, report, CancellationToken);
                }
            }
        }
    }
}
