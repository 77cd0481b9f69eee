using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Tapes.Restore
{
    /// <summary>
    /// The producer of a tape restore: it brings the segments of an archive back from tape, one
    /// folder each, for the import job to take.
    /// </summary>
    public interface IRestoreSegmentsJob : IChildBackgroundJob
    {
        /// <summary>
        /// True once the last segment was handed out.
        /// </summary>
        bool IsCompleted { get; }

        int TotalSegmentCount { get; }

        /// <summary>
        /// Blocks until the next segment is restored from tape.
        /// </summary>
        SegmentRestoreInfo GetNextSegmentForRestore();
    }
}
