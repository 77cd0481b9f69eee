namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A job that can hold its work for a while instead of being canceled.
    /// </summary>
    public interface IPausableBackgroundJob : IBackgroundJob
    {
        void Pause();

        void Resume();
    }
}
