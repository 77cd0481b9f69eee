using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Tapes.Restore
{
    /// <summary>
    /// The restore of an archive from tape into the repositories: the parent of the job that
    /// brings the segments back from tape and of the job that imports them.
    /// </summary>
    public interface ITapeRestoreJob : IParentBackgroundJob
    {
    }
}
