namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using Replay.Core.Contracts.BackgroundJobs;

    /// <summary>
    /// The job that copies files from a volume image mounted on the Core into a folder.
    /// </summary>
    public interface IMountedVolumeFileRestoreJob : IChildBackgroundJob
    {
    }
}
