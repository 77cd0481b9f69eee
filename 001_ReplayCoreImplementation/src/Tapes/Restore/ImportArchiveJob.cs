/*
 * Imports archive segments that the sibling IRestoreSegmentsJob has restored from tape, one at a
 * time. DoImport takes each SegmentRestoreInfo, builds a RestoreJobRequest for its location, then
 * runs and waits for a child job built by BackgroundJobInstanceBuilder. The segment directory is
 * deleted afterwards. While a child runs, OnChange mirrors its state and scales its progress into
 * this segment's share of 0–100. A failing segment cancels both the child and this job and
 * rethrows.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Tapes.Restore
    {
    [BackgroundJobStaticInfo(BackgroundJobType.TapeRestore, IsCancelable = true,
        JobProgressUnitName = "percent")]
    public class ImportArchiveJob : ChildBackgroundJob, IImportArchiveJob
        {
        public ImportArchiveJob(ImportArchiveJobRequest request)
            : base(request)
            {
            }

        /// <summary>
        /// Hides the base property with a cast; it throws InvalidCastException if the base request
        /// is of another type.
        /// </summary>
        public new ImportArchiveJobRequest Request => (ImportArchiveJobRequest) base.Request;

        /// <summary>
        /// Gets or sets a backup job instance builder.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        protected IRestoreSegmentsJob RestoreJob
            => ParentJob.ChildJobs.OfType<IRestoreSegmentsJob>().Single();

        protected override Action JobActionInternal => DoImport;

        protected override void InitializeJobInternal()
            {
            Summary = TapeLocalization.ImportArchiveJobSummary;
            }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It shouldn't fail")]
        private void DoImport()
            {
            IRestoreSegmentsJob job = RestoreJob;
            // The loop ends once the producer has completed adding and the queue is drained. A
            // null segment means Take found the queue completed, and continue re-checks
            // IsCompleted.
            while (!job.IsCompleted)
                {
                Status = Replay.Reporting.Contracts.JobStatus.Idle;
                Phase = TapeLocalization.PhaseWaitingForSegment;
                // Blocks until the restore job queues a segment; the status shows Idle while
                // waiting.
                SegmentRestoreInfo segment = job.GetNextSegmentForRestore();
                if (segment == null)
                    continue;
                Status = Replay.Reporting.Contracts.JobStatus.Preparing;
                Phase = TapeLocalization.PhasePreparingImportJob;

                IBackgroundJob backupJob = null;
                LocalBackupLocation location = segment.Location;
                try
                    {
                    var request = new RestoreJobRequest
                        {
                        Location = location,
                        AgentIds = Request.AgentIds,
                        CoreId = Request.CoreId,
                        AgentsRepositoriesForRestore = Request.AgentsRepositoriesForRestore
                        };

                    Logger.Debug("Restoring archive segment at '{0}'", segment.Location);
                    backupJob = BackgroundJobInstanceBuilder.CreateJob(request);
                    backupJob.Changed += OnChange;
                    backupJob.StartJob();
                    // Waits with this job's own token. _currentSegment advances only after the
                    // segment has been imported, so it is the base offset for progress.
                    backupJob.Wait(CancellationToken);
                    ++_currentSegment;
                    }
                catch (Exception e)
                    {
                    Logger.ErrorException(e, "Failed to import segment");
                    // backupJob is still null if the failure came before the child was created.
                    backupJob?.Cancel();
                    Cancel();
                    throw;
                    }
                finally
                    {
                    if (backupJob != null)
                        {
                        backupJob.Changed -= OnChange;
                        }
                    // Runs after every segment, whether it succeeded or not, and sets TotalWork to
                    // the progress reached so far.
                    TotalWork = Progress;
                    try
                        {
                        // The segment directory is removed on both success and failure. Deletion
                        // errors are only logged, so they do not replace an exception already
                        // being thrown.
                        Directory.Delete(location.Path, true);
                        }
                    catch (Exception e)
                        {
                        Logger.WarnException(e, "Failed to cleanup archive segment directory");
                        }
                    }
                }
            }

        private void OnChange(object sender, BackgroundJobEventArgs args)
            {
            BackgroundJobInfo info = args.Info;
            Rate = info.Rate;
            Phase = info.Phase;
            Status = info.Status;
            Summary = info.Summary;
            FailureReason = info.FailureReason;
            BlockerJobId = info.BlockerJobId;
            IBackgroundJob job = (IBackgroundJob) sender;
            // Example: 3 segments give 100/3 = 33 per segment. A child at 50% of its work on the
            // second segment (_currentSegment 1) gives 50*33/100 = 16, plus 33 = 49.
            UInt64 segmentWorkQuanta = (UInt64) (100 / RestoreJob.TotalSegmentCount);
            UInt64 percentDone = info.Progress * 100 / job.TotalWork;
            Progress = (percentDone * segmentWorkQuanta / 100) + ((UInt64) _currentSegment * segmentWorkQuanta);
            }

        /// <summary>
        /// Number of segments fully imported so far.
        /// </summary>
        private int _currentSegment = 0;
        };
    }
