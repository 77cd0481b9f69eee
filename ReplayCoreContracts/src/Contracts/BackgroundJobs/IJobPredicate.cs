namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Selects jobs, for example to pause or cancel them.
    /// </summary>
    public interface IJobPredicate
    {
        bool Is(IBackgroundJob job);
    }
}
