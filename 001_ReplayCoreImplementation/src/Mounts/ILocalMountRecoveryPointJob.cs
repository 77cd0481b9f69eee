namespace Replay.Core.Implementation.Mounts
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that mounts volume images of a recovery point on the Core, with a child job for each volume image.
    /// </summary>
    public interface ILocalMountRecoveryPointJob : IParentBackgroundJob
    {
    }
}
