/*
 * Marks the per-database Oracle integrity-check job as a child background job with no members of
 * its own.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    public interface IOracleDatabaseIntegrityCheckJob : IChildBackgroundJob
    {
    }
}
