namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that searches for files in a volume image mounted on the Core.
    /// </summary>
    public interface IMountedVolumeFileSearchJob : IChildBackgroundJob
    {
    }
}
