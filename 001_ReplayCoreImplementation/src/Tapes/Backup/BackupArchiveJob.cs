using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Tapes.Restore;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Tapes.Backup
{
    /// <summary>
    /// The consumer of a tape archive: it takes each segment that the sibling create-archive job
    /// has written, writes it to tape through the tape backup server and deletes it from the
    /// temporary folder, which frees the space for the next segment.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.Backup, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class BackupArchiveJob : TapeChildJobBase
    {
        private readonly SemaphoreSlim _segmentWritten = new SemaphoreSlim(0);

        public BackupArchiveJob(BackupArchiveJobRequest request)
            : base(request)
        {
        }

        public new BackupArchiveJobRequest Request => (BackupArchiveJobRequest)base.Request;

        protected override Action JobActionInternal => DoArchive;

        private ICreateArchiveJob CreateArchiveJob => ParentJob.ChildJobs.OfType<ICreateArchiveJob>().Single();

        /// <summary>
        /// Blocks the caller until one more segment has gone to tape and left the temporary
        /// folder.
        /// </summary>
        public void WaitForSegment()
        {
            _segmentWritten.Wait(CancellationToken);
        }

        protected override void InitializeJobInternal()
        {
            TotalWork = 100;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _segmentWritten.Dispose();
            }

            base.Dispose(disposing);
        }

        private void DoArchive()
        {
            var producer = CreateArchiveJob;
            while (!producer.IsCompleted)
            {
                CancellationToken.ThrowIfCancellationRequested();

                var segment = producer.GetNextBackupSegment(CancellationToken);
                if (segment == null)
                {
                    break;
                }

                Status = JobStatus.Running;
                Phase = TapeLocalization.PhaseWritingSegmentToTape;
                Summary = string.Format(CultureInfo.CurrentCulture, TapeLocalization.ArchiveSegmentJobSummary, segment.SegmentIndex + 1);

                var backupName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}", Request.SessionName, segment.CoreId, segment.SegmentIndex);
                var jobId = NetVaultService.RunBackupJob(segment.Path, backupName);
                Logger.Debug("Writing segment {0} from '{1}' to tape (job id: {2})", segment.SegmentIndex, segment.Path, jobId);
                WaitNetVaultJob(jobId);

                // The folder is deleted only after the tape job succeeded, so a failed job leaves
                // the segment for a look.
                if (Directory.Exists(segment.Path))
                {
                    Directory.Delete(segment.Path, true);
                }

                _segmentWritten.Release();

                if (segment.IsLast)
                {
                    break;
                }
            }

            Progress = TotalWork;
        }
    }
}
