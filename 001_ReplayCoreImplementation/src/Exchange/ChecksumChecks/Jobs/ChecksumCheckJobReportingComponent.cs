using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    /// <summary>
    /// The parent checksum check of one recovery point raises the generic job events; its summary names the recovery point
    /// (recoveryPointName), and each database's check raises its own checksum events.
    /// </summary>
    public class ChecksumCheckJobReportingComponent : BackgroundJobReportingComponent
    {
        public ChecksumCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
            : base(owner)
        {
        }
    }
}
