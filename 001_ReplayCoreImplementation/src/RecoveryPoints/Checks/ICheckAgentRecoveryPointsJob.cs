namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that checks recovery points of an agent, with a child job for each kind of check.
    /// </summary>
    public interface ICheckAgentRecoveryPointsJob : IParentBackgroundJob
    {
    }
}
