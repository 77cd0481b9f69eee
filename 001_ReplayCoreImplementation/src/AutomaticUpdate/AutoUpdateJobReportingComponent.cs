using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// An automatic update of the Core raises the generic job events.
    /// </summary>
    public class AutoUpdateJobReportingComponent : BackgroundJobReportingComponent
    {
        public AutoUpdateJobReportingComponent(IBackgroundJob owner)
            : base(owner)
        {
        }
    }
}
