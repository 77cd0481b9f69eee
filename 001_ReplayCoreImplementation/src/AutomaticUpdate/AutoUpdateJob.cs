using System;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Downloads and installs an update (started by AutoUpdateService.StartUpgradeJob). Its
    /// children run one after another; the installer-launch child (ILaunchInstallerJob) stops
    /// the Core. Incompatible with every other job (BackgroundJobsCompatibilityRulesStorage).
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

        protected override void InitializeJobInternal() { }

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
