namespace Replay.Core.Implementation.Rollup
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that rolls up the recovery points of agents, with a child job for each agent.
    /// </summary>
    public interface IRollupJob : IParentBackgroundJob
    {
    }
}
