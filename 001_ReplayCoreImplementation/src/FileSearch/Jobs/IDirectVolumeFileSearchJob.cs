namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that searches for files in an NTFS volume image read directly, without mounting it.
    /// </summary>
    public interface IDirectVolumeFileSearchJob : IChildBackgroundJob
    {
    }
}
