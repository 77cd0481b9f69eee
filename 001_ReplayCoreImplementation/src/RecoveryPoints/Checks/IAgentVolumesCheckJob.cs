namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that checks the volume images of an agent with chkdsk (or mounts them, or looks for orphans), as a part of a check.
    /// </summary>
    public interface IAgentVolumesCheckJob : IChildBackgroundJob
    {
    }
}
