using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    /// <summary>
    /// Restoring the files that a search found raises the generic job events (no file restore event types exist).
    /// </summary>
    public class FileRestoreJobReportingComponent : BackgroundJobReportingComponent
    {
        public FileRestoreJobReportingComponent(IParentBackgroundJob owner)
            : base(owner)
        {
        }
    }
}
