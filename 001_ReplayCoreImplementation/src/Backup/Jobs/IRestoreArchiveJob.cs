/*
 * Declares a child background job, also a prolonged action, exposing a seed drive summary and
 * downloaded data amount.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.SeedDrive;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public interface IRestoreArchiveJob : IChildBackgroundJob, IProlongedAction
    {
        SeedDriveSummary SeedDriveSummary { get; }

        ulong DownloadedData { get; }
    }
}
