using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Tapes.Restore
{
    /// <summary>
    /// The consumer of a tape restore: it imports each segment restored from tape into the
    /// repositories.
    /// </summary>
    public interface IImportArchiveJob : IChildBackgroundJob
    {
    }
}
