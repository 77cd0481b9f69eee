/*
 * Background child job that copies a list of files from a mounted volume into a target folder,
 * keeping each file's relative path. Initialization sets the summary and a total of 100 work
 * units, so progress reads as a percentage. The action copies the files one at a time, checks for
 * cancellation before each one and overwrites any existing destination. After each copy it updates
 * progress and calls the optional per-file notifier. A failed copy is logged and rethrown, which
 * stops the job and leaves the files already copied in place.
 */
using System;
using System.IO;
using Replay.Common.Implementation.PathExtensions;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.MountedVolumeFileRestore, IsCancelable = true, JobProgressUnitName = "percent")]
    public class MountedVolumeFileRestoreJob : ChildBackgroundJob, IMountedVolumeFileRestoreJob
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public MountedVolumeFileRestoreJob(MountedVolumeFileRestoreJobRequest request)
            : base(request)
        {
        }

        public new MountedVolumeFileRestoreJobRequest Request
        {
            get { return (MountedVolumeFileRestoreJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return RestoreTask; }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(
                FileSearchLocalization.Culture,
                FileSearchLocalization.MountedVolumeFileRestoreJobSummary,
                Request.FileNames.Count,
                Request.VolumeImageDisplayName,
                Request.TargetPath);

            Phase = FileSearchLocalization.JobPhaseWaitingToStart;
            // 100 units match the "percent" progress unit declared on the class.
            TotalWork = 100u;
        }

        private void RestoreTask()
        {
            // Created even when the file list is empty, so the target folder exists after any run
            // that gets this far.
            Directory.CreateDirectory(Request.TargetPath);

            var filesCopied = 0UL;
            // With zero files the loop body never runs, so the division in the progress update
            // never uses a zero divisor.
            var filesToRestore = (ulong)Request.FileNames.Count;

            Phase = FileSearchLocalization.JobPhaseRestoringFromMount;

            foreach (var fileName in Request.FileNames)
            {
                CancellationToken.ThrowIfCancellationRequested();

                var sourcePath = Path.Combine(Request.MountPoint, fileName).ToUncPath();
                var destinationPath = Path.Combine(Request.TargetPath, fileName).ToUncPath();

                // File names can include subfolders, for example "a\b.txt", so each destination's
                // parent folder is created before the copy.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                try
                {
                    // The third argument overwrites a file that already exists at the destination.
                    File.Copy(sourcePath, destinationPath, true);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Cannot copy {0} to {1}", sourcePath, destinationPath);
                    throw;
                }

                filesCopied++;

                // Multiplying before the integer division keeps small fractions from dropping to
                // zero. For example, 1 of 3 files gives 33 and 3 of 3 gives 100.
                Progress = 100 * filesCopied / filesToRestore;

                if (Request.FileRestoredNotifier != null)
                {
                    // Called only after a successful copy, with the name as given in the request.
                    Request.FileRestoredNotifier(fileName);
                }
            }

            Phase = FileSearchLocalization.JobPhaseDone;
        }
    }
}
