/*
 * Gets one archive item's data file back from Glacier before it is read. A retrieval is started
 * only if the item has no retrieval id yet. The retrieval is then polled until Glacier reports it
 * completed, and a missing or unsuccessful result throws. The provider lives only for the start
 * and the polling, and the job's single unit of progress is reported only after success.
 */
namespace Replay.Core.Implementation.Backup.Jobs
{
    using System;
    using System.Threading;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Backup.Locations.Glacier;
    using Replay.Core.Contracts.Cloud;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;
    using Replay.Reporting.Contracts;

    /// <summary>
    /// Before an import of an Amazon archive whose data files went to Glacier: asks Glacier to
    /// bring one segment's data file back (unless a retrieval was started already) and waits until
    /// it is readable. The retrieval's id is kept in the item, where the import's readers find it.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.RestoreFromBackup, IsCancelable = true, JobProgressUnitName = "none")]
    public class GlacierRetrievalJob : ChildBackgroundJob, IGlacierRetrievalJob
    {
        /// <summary>
        /// How long to wait between two looks at the retrieval.
        /// </summary>
        public static TimeSpan PollInterval = TimeSpan.FromMinutes(1);

        public GlacierRetrievalJob(GlacierRetrievalJobRequest request)
            : base(request)
        {
        }

        public new GlacierRetrievalJobRequest Request => (GlacierRetrievalJobRequest)base.Request;

        [ExternalDependency]
        public ICloudProviderFactory CloudProviderFactory { get; set; }

        protected override Action JobActionInternal => DoRetrieve;

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.SummaryGlacierRetrieving, Request.ItemToRetrieve.SegmentNumber);
            // One unit of work: Progress reaches it only at the end of DoRetrieve, after the
            // retrieval succeeded.
            TotalWork = 1;
        }

        private void DoRetrieve()
        {
            var item = Request.ItemToRetrieve;
            using (var glacier = CloudProviderFactory.CreateAmazonGlacier(Request.Location, true, CancellationToken))
            {
                // The id is stored on the item itself, so a rerun with the same item waits on the
                // existing retrieval instead of starting a second one.
                if (string.IsNullOrEmpty(item.RetrievalJobId))
                {
                    item.RetrievalJobId = glacier.StartAmazonGlacierRetrievalJob(item.ArchiveId, item.Tier, Request.Location.ContainerName);
                    Logger.Info("Glacier retrieval '{0}' of segment {1} (archive '{2}') started", item.RetrievalJobId, item.SegmentNumber, item.ArchiveId);
                }

                Status = JobStatus.Waiting;
                // The loop is left only by the break on success or by an exception (failure or
                // cancellation).
                for (;;)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    var info = glacier.GetGlacierJobInfo(item.RetrievalJobId, Request.Location.ContainerName);
                    // A null info means Glacier doesn't know the id, which counts as failure; a
                    // completed job passes only with status "Succeeded" in any letter case, and an
                    // unfinished one keeps polling.
                    if (info == null || (info.Completed && !string.Equals(info.StatusCode, "Succeeded", StringComparison.OrdinalIgnoreCase)))
                    {
                        Logger.Error("Glacier retrieval '{0}' of segment {1} failed: {2}", item.RetrievalJobId, item.SegmentNumber,
                            info == null ? "unknown retrieval" : info.StatusMessage ?? info.StatusCode);
                        throw new InvalidOperationException(BackupLocalization.GlacierRetrievalJobWasFailed);
                    }

                    if (info.Completed)
                    {
                        break;
                    }

                    // Cancellation wakes this wait early, and the check at the top of the next
                    // pass then throws.
                    CancellationToken.WaitHandle.WaitOne(PollInterval);
                }
            }

            // Leaves the Waiting status set before polling.
            Status = JobStatus.Running;
            Progress = TotalWork;
        }
    }
}
