using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Repositories.O3E.Phantom
{
    /// <summary>
    /// Deploys (or reinstalls) the storage server service on a host and registers it, as a step of a parent job.
    /// </summary>
    public interface IO3EServiceDeployJob : IChildBackgroundJob
    {
    }
}
