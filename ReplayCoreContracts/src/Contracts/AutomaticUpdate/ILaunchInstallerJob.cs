using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// The child of the auto-update job that stops the Core and runs the installer; while it runs
    /// the Core service is restarting (AutoUpdateService.IsCoreServiceRestarting).
    /// </summary>
    public interface ILaunchInstallerJob : IChildBackgroundJob
    {
    }
}
