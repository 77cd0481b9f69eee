using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Downloading an update package raises the generic job events.
    /// </summary>
    public class AutoUpdateJobDownloadPackageReportingComponent : BackgroundJobReportingComponent
    {
        public AutoUpdateJobDownloadPackageReportingComponent(IBackgroundJob owner)
            : base(owner)
        {
        }
    }
}
