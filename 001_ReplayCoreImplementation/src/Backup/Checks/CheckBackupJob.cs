/*
 * Runs an archive check as a cancelable background job. Initialization sets TotalWork to the
 * number of volume images, so CheckBackupJobHelper must be injected before it runs. DoCheck first
 * runs the structural check, then a checksum pass if one is requested. Errors from both passes are
 * gathered, each is logged, and then they are thrown together as one exception. A run with no
 * errors ends with Progress set to TotalWork.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Backup.Checks
{
    /// <summary>
    /// Checks an archive: its segments and manifests, the files of each volume image, and, when
    /// asked for, the checksum of each of its records.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.ChecksumCheck, IsCancelable = true, JobProgressUnitName = "none")]
    public class CheckBackupJob : BackgroundJob
    {
        public CheckBackupJob(CheckBackupJobRequest request)
            : base(request)
        {
        }

        public new CheckBackupJobRequest Request => (CheckBackupJobRequest)base.Request;

        [ExternalDependency]
        public ICheckBackupJobHelper CheckBackupJobHelper { get; set; }

        protected override Action JobActionInternal => DoCheck;

        protected override void InitializeJobInternal()
        {
            Summary = BackupLocalization.CheckingBackup;
            // The structural pass also calls the progress callback once per core, so the callbacks
            // can outnumber the volume images; DoCheck caps Progress at TotalWork with Math.Min.
            TotalWork = (ulong)CheckBackupJobHelper.GetVolumeImagesCount(Request.Location);
        }

        private void DoCheck()
        {
            Status = JobStatus.Verifying;
            Phase = BackupLocalization.CheckingBackupStructure;
            // If no target is chosen, the job falls back to SegmentIndex, so the segments are
            // still checked.
            var targets = Request.CheckBackupTargets == CheckBackupTargets.None ? CheckBackupTargets.SegmentIndex : Request.CheckBackupTargets;
            // Only SegmentIndex alone limits the check to the segments; any other choice checks the
            // files of every volume image as well.
            var errors = CheckBackupJobHelper.CheckBackup(Request.Location, targets & ~CheckBackupTargets.Checksum, CancellationToken, () => Progress = Math.Min(TotalWork, Progress + 1)).ToList();

            if (targets.HasFlag(CheckBackupTargets.Checksum))
            {
                Phase = BackupLocalization.CheckingBackupChecksums;
                // The callback receives the bytes read and ignores them, so Progress does not move
                // during this phase.
                errors.AddRange(CheckBackupJobHelper.ChecksumCheck(Request.Location, CancellationToken, bytes => { }));
            }

            if (errors.Any())
            {
                foreach (var error in errors)
                {
                    Logger.Error("Archive check of '{0}': {1}", Request.Location.Path, error);
                }

                // All errors are joined by newlines into one message, so the job fails only once.
                throw new InvalidBackupTargetException(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.ErrorsDuringCheckingBackupLocation, CheckBackupJobHelper.GetErrorMessage(errors)));
            }

            Progress = TotalWork;
        }
    }
}
