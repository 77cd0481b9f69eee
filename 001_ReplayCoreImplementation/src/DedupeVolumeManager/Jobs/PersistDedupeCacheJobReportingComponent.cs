using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.DedupeVolumeManager.Jobs
{
    /// <summary>
    /// Persisting the dedupe cache raises the generic job events; the job's summary names the Core, the target disk, the
    /// space needed and the cache paths.
    /// </summary>
    public class PersistDedupeCacheJobReportingComponent : BackgroundJobReportingComponent
    {
        public PersistDedupeCacheJobReportingComponent(IBackgroundJob owner, string coreDisplayName, string targetDiskName, string requiredStorageSpace, string primaryPath, string secondaryPath)
            : base(owner)
        {
        }
    }
}
