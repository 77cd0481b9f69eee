using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Backup.Checks
{
    /// <summary>
    /// Checking an archive raises the generic job events.
    /// </summary>
    public class CheckBackupJobReportingComponent : BackgroundJobReportingComponent
    {
        public CheckBackupJobReportingComponent(IBackgroundJob owner)
            : base(owner)
        {
        }
    }
}
