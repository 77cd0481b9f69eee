/*
 * Builds the in-memory list of volume images for a backup repository. The loader reloads the
 * repository's volume snapshot registry. It then turns each snapshot of every agent into a volume
 * image through the volume image factory and appends it to the inherited VolumeImages collection.
 * A snapshot that fails to convert is logged and skipped, so the rest still load. When the loading
 * task ends with an exception, that exception is logged and rethrown, and the base completion
 * logic is not reached.
 */
namespace Replay.Core.Implementation.RecoveryPoints.BackupStorage
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using global::Replay.Common.Contracts;
    using global::Replay.Common.Implementation.TaskParallelLibraryExtensions;
    using global::Replay.Core.Contracts.BackupStorage;
    using global::Replay.Core.Contracts.RecoveryPoints;
    using global::Replay.Logging;

    public class BackupRecoveryPointsLoader : RecoveryPointsLoaderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Kept here as well as in the base, because the registry, agent display names and image
        /// creation below are all read from it.
        /// </summary>
        private readonly IBackupRepository _repository;
        private readonly IVolumeImageFactory _volumeImageFactory;

        public BackupRecoveryPointsLoader(
            IRecoveryPointsStorage recoveryPointsStorage,
            IBackupRepository repository,
            IRecoveryPointsFactory recoveryPointsFactory,
            IVolumeImageFactory volumeImageFactory)
            : base(
                recoveryPointsStorage,
                repository,
                recoveryPointsFactory)
        {
            _repository = repository;
            _volumeImageFactory = volumeImageFactory;
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need here all")]
        protected override void LoadRepositoryVolumeImages(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            var volumeSnapshotRegistry = _repository.VolumeSnapshotRegistry;
            // Load runs before the enumeration, so VolumeSnapshotsByAgents reflects the
            // repository's current contents.
            volumeSnapshotRegistry.Load();

            foreach (var snapshotsByAgent in volumeSnapshotRegistry.VolumeSnapshotsByAgents)
            {
                foreach (var volumeSnapshot in snapshotsByAgent.Value)
                    try
                    {
                        var agentAssociation = new AgentAssociation
                                                   {
                                                       AgentDisplayName = _repository.GetAgentDisplayName(volumeSnapshot.AgentId),
                                                       AgentId = volumeSnapshot.AgentId
                                                   };

                        var volumeImage = _volumeImageFactory.CreateFromBackup(_repository, agentAssociation, volumeSnapshot);

                        // Duplicates are matched by Id only. A match is logged as an error, but
                        // the new image is still added below, so VolumeImages can hold two entries
                        // with the same Id.
                        var existing = VolumeImages.FirstOrDefault(x => x.Id == volumeImage.Id);

                        if (existing != null)
                        {
                            _logger.Error(
                                "Repository contains a volume image {0} which is {1} and which is a duplicate of volume image {2}",
                                existing.NameForLog,
                                existing.IsDeleted ? "deleted" : "not deleted",
                                ((IVolumeImageInternal)volumeImage).NameForLog);
                        }

                        VolumeImages.Add((IVolumeImageInternal)volumeImage);
                    }
                    catch (Exception ex)
                    {
                        // An exception from one snapshot, including a failed cast to
                        // IVolumeImageInternal, is logged with that snapshot's volume id and epoch
                        // number, and the loop continues with the next snapshot.
                        _logger.ErrorException(
                            ex,
                            "Failed to create a volume image from Backup volume info with driver id '{0}' and epoch number '{1}'",
                            volumeSnapshot.VolumeId,
                            volumeSnapshot.Number);
                    }
            }
        }

        /// <summary>
        /// Overridden with an empty body, so no performance counters are reported or reset for
        /// backup repositories.
        /// </summary>
        protected override void ReportAndResetPerformanceCounters(string whatExactlyFinished)
        {
        }

        protected override void OnLoadingTaskCompleted(Task repositoryLoadTask)
        {
            // A task that ended without success and without an exception, such as a cancelled one,
            // falls through to the base handling.
            if (!repositoryLoadTask.IsCompletedSuccessfully() && repositoryLoadTask.Exception != null)
            {
                _logger.ErrorException(repositoryLoadTask.Exception, "Loading snapshots from backup repository failed");
                // Rethrowing the task's AggregateException skips the base completion call, so the
                // failure reaches whoever invoked this callback.
                throw repositoryLoadTask.Exception;
            }

            base.OnLoadingTaskCompleted(repositoryLoadTask);
        }
    }
}
