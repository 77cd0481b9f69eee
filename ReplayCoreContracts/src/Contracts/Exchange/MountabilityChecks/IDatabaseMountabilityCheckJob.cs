using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    public interface IDatabaseMountabilityCheckJob : IChildBackgroundJob
    {
    }
}
