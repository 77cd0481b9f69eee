using System;
using System.IO;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Downloads and installs an update (started by AutoUpdateService.StartUpgradeJob). Its
    /// children run one after another: the download of the package and its hash check
    /// (DownloadUpdatePackageJob), then the installer-launch child (ILaunchInstallerJob), which
    /// waits for the running jobs and starts the installer that stops the Core. Incompatible with
    /// every other job (BackgroundJobsCompatibilityRulesStorage).
    /// </summary>
    [BackgroundJobStaticInfo(
        jobType: BackgroundJobType.AutoUpdate,
        IsCancelable = false,
        JobKind = BackgroundJobKind.ParentJob,
        JobProgressUnitName = "none")]
    public sealed class AutoUpdateJob : ParentBackgroundJob
    {
        public AutoUpdateJob(AutoUpdateJobRequest request)
            : base(request)
        {
        }

        public new AutoUpdateJobRequest Request { get { return (AutoUpdateJobRequest)base.Request; } }

        protected override Action JobActionInternal { get { return AutoUpdateTask; } }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobBuilder { get; set; }

        /// <summary>
        /// Where the package is downloaded to: the downloader's folder, under the file name of the download link.
        /// </summary>
        public string PackagePath
        {
            get { return Path.Combine(Request.DownloaderConfiguration.DestinationFolder, Path.GetFileName(Request.DownloadLink.LocalPath)); }
        }

        protected override void InitializeJobInternal()
        {
            AddChildJob(BackgroundJobBuilder.CreateJob(new DownloadUpdatePackageJobRequest { ParentBackgroundJob = this }));
            AddChildJob(BackgroundJobBuilder.CreateJob(new LaunchInstallerJobRequest { ParentBackgroundJob = this }));
        }

        private void AutoUpdateTask()
        {
            try
            {
                foreach (var job in ChildJobs)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    job.StartJob();
                    ((IProlongedAction)job).Wait();
                }
            }
            catch (Exception exc)
            {
                Logger.ErrorException(exc, "Auto update job has failed due to an error. Some of the child jobs have not been run yet. Cleaning them up");
                CancelChildJobsManually();
                throw;
            }
        }
    }
}
