using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Tapes.Backup
{
    /// <summary>
    /// The archive of machines to tape: the parent of the job that writes the archive in segments and of the job that
    /// takes each segment to tape.
    /// </summary>
    public interface ITapeBackupJob : IParentBackgroundJob
    {
    }
}
