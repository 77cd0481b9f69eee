/*
 * Marks the archive-log-mode job as a parent background job with no members of its own.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.EnableArchiveLogMode
{
    public interface IEnableArchiveLogModeJob : IParentBackgroundJob
    {
    }
}
