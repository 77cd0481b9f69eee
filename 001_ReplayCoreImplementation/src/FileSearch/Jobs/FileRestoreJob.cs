/*
 * Restores the chosen files one volume image at a time, in the order of the request's dictionary.
 * For each image it starts a child job that mounts it read-only under a new folder in the temp
 * path, and waits for it. It then starts, and waits for, a child job that copies the named files
 * from that mount into the target folder. The mount is dismounted whether the copy succeeds, fails
 * or is cancelled. Cancellation is checked between images and passed to every wait, and an image
 * that cannot be found throws, leaving the images after it unrestored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Mounts;
using Replay.Common.Contracts.Mounts;

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    /// <summary>
    /// Restores files found by a search: for each volume image holding some, a child mounts it and another copies them.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.FileRestore, IsCancelable = true, JobProgressUnitName = "percent")]
    public class FileRestoreJob : ParentBackgroundJob
    {
        public FileRestoreJob(FileRestoreJobRequest request)
            : base(request)
        {
        }

        public new FileRestoreJobRequest Request => (FileRestoreJobRequest)base.Request;

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent => ReportingComponentsFactory.CreateFileRestoreJobReportingComponent(this);

        protected override Action JobActionInternal => RestoreTask;

        protected override void InitializeJobInternal()
        {
            Phase = FileSearchLocalization.JobPhaseWaitingToStart;
        }

        private void RestoreTask()
        {
            foreach (var files in Request.FileNamesByVolumeImageId)
            {
                CancellationToken.ThrowIfCancellationRequested();
                RestoreFromVolumeImage(files.Key, files.Value);
            }
        }

        private void RestoreFromVolumeImage(string volumeImageId, List<string> fileNames)
        {
            var volumeImage = RecoveryPointsProvider.FindVolumeImage(volumeImageId);
            if (volumeImage == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The volume image '{0}' no longer exists.", volumeImageId));
            }

            // A new GUID folder for each image keeps the mounts of different images, or of
            // different runs of this job, from sharing a path.
            var mountRoot = Path.Combine(Path.GetTempPath(), "FileRestore", Guid.NewGuid().ToString());
            var mountJob = BackgroundJobInstanceBuilder.CreateJob<ILocalMountVolumeImageJob>(new LocalMountVolumeImageJobRequest
            {
                AgentIds = new AgentIdsCollection { volumeImage.AgentId },
                ParentBackgroundJob = this,
                VolumeImage = volumeImage,
                MountType = MountType.Read,
                MountFlags = MountType.Read.ToMountFlags(),
                DriveLetter = mountRoot
            });
            AddChildJob(mountJob);

            try
            {
                Phase = FileSearchLocalization.FileRestoreJobPhaseMounting;
                mountJob.StartJob();
                // The copy job needs the mount in place, so this waits for the mount job to finish
                // before the copy job is created.
                mountJob.Wait(CancellationToken);

                // The notifier is passed through, so each copied file raises the count that the
                // caller passed in with the request.
                var restoreJob = BackgroundJobInstanceBuilder.CreateJob<MountedVolumeFileRestoreJob>(new MountedVolumeFileRestoreJobRequest
                {
                    AgentIds = new AgentIdsCollection { volumeImage.AgentId },
                    ParentBackgroundJob = this,
                    FileNames = fileNames,
                    MountPoint = mountRoot,
                    TargetPath = Request.TargetPath,
                    VolumeImageDisplayName = volumeImage.DisplayName,
                    FileRestoredNotifier = Request.FileRestoredNotifier
                });
                AddChildJob(restoreJob);
                restoreJob.StartJob();
                restoreJob.Wait(CancellationToken);
            }
            finally
            {
                // LocalMount is read in the finally block, so a mount made before a failure or a
                // cancel is still removed. It is null when no mount was made.
                var localMount = mountJob.LocalMount;
                if (localMount != null)
                {
                    localMount.Dismount();
                }
            }
        }
    }
}
