using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Tapes.Backup
{
    /// <summary>
    /// An archive to tape raises the generic job events.
    /// </summary>
    public class TapeBackupJobReportingComponent : BackgroundJobReportingComponent
    {
        public TapeBackupJobReportingComponent(IBackgroundJob owner)
            : base(owner)
        {
        }
    }
}
