namespace Replay.Core.Implementation.RecoveryPoints
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// A job that deletes recovery points or volume images.
    /// </summary>
    public interface IDeleteRecoveryPointsJob : IBackgroundJob
    {
    }
}
