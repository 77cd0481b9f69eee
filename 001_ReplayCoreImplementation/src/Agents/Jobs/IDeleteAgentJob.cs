namespace Replay.Core.Implementation.Agents.Jobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// A job that removes machines from the Core (the plain removal and the Hyper-V ones derived
    /// from it); other jobs of an agent are cancelled around it, never the removal itself.
    /// </summary>
    public interface IDeleteAgentJob : IBackgroundJob
    {
    }
}
