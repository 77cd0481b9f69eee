namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// A job that deletes recovery points or volume images.
    /// </summary>
    public interface IDeleteRecoveryPointsJob : IBackgroundJob
    {
    }
}
