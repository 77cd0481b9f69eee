/*
 * Marks the Oracle remount job as a parent background job.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.Remount
{
    public interface IOracleRemountJob : IParentBackgroundJob
    {
    }
}
