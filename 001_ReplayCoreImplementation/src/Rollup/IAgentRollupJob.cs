namespace Replay.Core.Implementation.Rollup
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that rolls up the recovery points of one agent, as a part of a rollup.
    /// </summary>
    public interface IAgentRollupJob : IChildBackgroundJob
    {
        /// <summary>
        /// Works out the bytes the rollup of the agent processes, and returns them.
        /// </summary>
        ulong CalculateTotalWork();
    }
}
