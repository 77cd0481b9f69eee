/*
 * A background job type that adds no members to IBackgroundJob.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Diagnostics
{
    public interface ICollectServerLogsJob : IBackgroundJob
    {
    }
}
