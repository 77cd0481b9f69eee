using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Implementation.Utilities.ProcessRunner;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// The last child of the auto-update job: no new job starts, the running ones are waited for (the request's
    /// WaitJobsTimeout), then the downloaded installer is started; it stops the Core to install the update, and is
    /// waited for up to the request's StopServiceTimeout. An installer that can't start or exits with an error fails
    /// the job; while the Core still runs after that, jobs start again.
    /// </summary>
    [BackgroundJobStaticInfo(
        jobType: BackgroundJobType.AutoUpdate,
        IsCancelable = false,
        JobProgressUnitName = "none")]
    public sealed class LaunchInstallerJob : ChildBackgroundJob, ILaunchInstallerJob
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        public LaunchInstallerJob(LaunchInstallerJobRequest request)
            : base(request)
        {
        }

        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        protected override Action JobActionInternal { get { return LaunchInstaller; } }

        protected override void InitializeJobInternal() { }

        private void LaunchInstaller()
        {
            var update = (AutoUpdateJob)ParentJob;
            BackgroundJobService.State = BackgroundJosProcessingState.WaitForJobsFinish;
            try
            {
                WaitForRunningJobs(update);
                RunInstaller(update);
            }
            finally
            {
                // Reached only while the Core still runs: the installer failed or has not stopped it in time.
                BackgroundJobService.State = BackgroundJosProcessingState.Running;
            }
        }

        private void WaitForRunningJobs(AutoUpdateJob update)
        {
            var deadline = DateTime.UtcNow + update.Request.WaitJobsTimeout;
            while (BackgroundJobService.BackgroundJobsProvider.RunningJobs.Any(job => !IsPartOf(update, job)))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("The running jobs did not finish in " + update.Request.WaitJobsTimeout + "; the update is not installed.");
                }

                Thread.Sleep(PollInterval);
            }
        }

        private static bool IsPartOf(AutoUpdateJob update, IBackgroundJob job)
        {
            var child = job as IChildBackgroundJob;
            return job.Id == update.Id || (child != null && child.ParentJob.Id == update.Id);
        }

        private void RunInstaller(AutoUpdateJob update)
        {
            var packagePath = update.PackagePath;
            // Not disposed: the installer may exit after the wait, and its exit still sets it.
            var exited = new ManualResetEventSlim();
            using (var runner = new ProcessRunnerFactory().Create(new ProcessStartInfo(packagePath) { WorkingDirectory = Path.GetDirectoryName(packagePath) }, null, true))
            {
                runner.Exited += (sender, e) => exited.Set();
                Logger.Info("Starting the installer '{0}'.", packagePath);
                runner.Start();
                if (exited.Wait(update.Request.StopServiceTimeout) && runner.ExitCode != 0)
                {
                    throw new AutoUpdateException("The installer '" + packagePath + "' exited with code " + runner.ExitCode + ".");
                }
            }
        }
    }
}
