/*
 * Declares a parent background job, also a prolonged action, exposing a seed drive summary.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public interface IRestoreJob : IParentBackgroundJob, IProlongedAction
    {
        SeedDriveSummary SeedDriveSummary { get; }
    }
}
