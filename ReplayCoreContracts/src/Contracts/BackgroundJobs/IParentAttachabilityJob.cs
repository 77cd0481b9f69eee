namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A parent job that checks the attachability of SQL Server databases (nightly or of one recovery point);
    /// two of them may run together only when both let the agents check.
    /// </summary>
    public interface IParentAttachabilityJob : IParentBackgroundJob
    {
        bool IsAgentSideAttachabilityEnabled { get; }
    }
}
