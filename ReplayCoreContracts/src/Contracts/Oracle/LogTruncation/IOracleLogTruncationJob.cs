/*
 * Marks the Oracle log truncation job as a parent background job.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    public interface IOracleLogTruncationJob : IParentBackgroundJob
    {
    }
}
