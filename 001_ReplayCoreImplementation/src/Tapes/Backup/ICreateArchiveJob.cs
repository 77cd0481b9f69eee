using System.Threading;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;

namespace Replay.Core.Implementation.Tapes.Backup
{
    /// <summary>
    /// The producer of a tape archive: it writes the archive in segments into a temporary folder
    /// for the tape job to take.
    /// </summary>
    public interface ICreateArchiveJob : IChildBackgroundJob
    {
        /// <summary>
        /// True once the last segment was handed out.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Blocks until the next segment is written; null when there is none left.
        /// </summary>
        SegmentBackupInfo GetNextBackupSegment(CancellationToken token);
    }
}
