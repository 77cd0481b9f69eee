/*
 * Builds the in-memory list of volume images for an O3E repository. It loads the repository's
 * snapshot registry, then walks every stored agent and each of its volume snapshots. For each
 * snapshot it reads a light header and asks the volume image factory to turn it into a volume
 * image, which is added to the base class's VolumeImages collection. A snapshot that fails is
 * logged and skipped. The shared O3EPerformanceCounters singleton is reported and reset after the
 * registry load and after each agent, and a faulted loading task is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Logging;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    public class O3ERecoveryPointsLoader : RecoveryPointsLoaderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IO3ERepository _repository;
        private readonly IVolumeImageFactory _volumeImageFactory;
        /// <summary>
        /// The repository goes to the base constructor and is also kept here, because loading needs
        /// its snapshot registry and its name.
        /// </summary>
        public O3ERecoveryPointsLoader(IRecoveryPointsStorage recoveryPointsStorage, IO3ERepository repository, IRecoveryPointsFactory recoveryPointsFactory, IVolumeImageFactory volumeImageFactory) : base(recoveryPointsStorage, repository, recoveryPointsFactory)
        {
            _repository = repository;
            _volumeImageFactory = volumeImageFactory;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok here")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If loading of one volume image faied, we don't want to fail everything")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
        protected override void LoadRepositoryVolumeImages(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            IO3EVolumeSnapshotRegistry registry = _repository.VolumeSnapshotRegistry;
            O3EPerformanceCounters performanceCounters = O3EPerformanceCounters.Instance;
            // Counters are cleared first, so the first report, made after the registry load,
            // counts only that load.
            performanceCounters.ResetAll();
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The registry must be loaded before GetStoredAgents and GetAgentSnapshots are
            // queried. The cancellation token and progress callback go only to this step.
            registry.Load(cancellationToken, progressCallback);
            stopwatch.Stop();
            _logger.Info("Loading O3E snapshots from repository '{0}' took '{1}'", _repository.Name, stopwatch.Elapsed);
            ReportAndResetPerformanceCounters("Loading snapshots");
            // ToList enumerates the stored agents once, so the count logged here and in the final
            // message comes from the same list.
            var agents = registry.GetStoredAgents().ToList();
            _logger.Info("There '{0}' agents stored in repository '{1}'", agents.Count, _repository.Name);
            // Restart sets elapsed time back to zero, so the final log measures only the volume
            // image creation and not the registry load.
            stopwatch.Restart();
            foreach (Guid agentId in agents)
            {
                AgentAssociation agentAssociation = registry.ReadAgentCustomMetadata<AgentAssociation>(agentId, "agent");
                // Snapshots are keyed first by a Guid, then by a uint. The nested loops below
                // visit every snapshot whatever either key is.
                IDictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>> agentSnapshots = registry.GetAgentSnapshots(agentId);
                // Missing "agent" metadata does not drop the agent's snapshots: an association is
                // built from the agent id, which also serves as its display name.
                if (agentAssociation == null)
                {
                    _logger.Warn("Agent association is null, will try create it manually");
                    agentAssociation = new AgentAssociation { AgentId = agentId, AgentDisplayName = agentId.ToString() };
                }
                _logger.Debug("Started creating volume images for agent '{0}'", agentAssociation.AgentDisplayName);
                foreach (IDictionary<uint, IO3EVolumeSnapshot> volumeSnapshots in agentSnapshots.Values)
                {
                    foreach (IO3EVolumeSnapshot o3EVolumeSnapshot in volumeSnapshots.Values)
                    {
                        // The try covers one snapshot at a time. Any exception, including the
                        // null-header check below, skips only that snapshot, and the loop
                        // continues.
                        try
                        {
                            var o3EBasedVolumeSnapshot = new O3EBasedVolumeSnapshot(o3EVolumeSnapshot);
                            IVolumeImageHeaderHolder volumeImageHeaderHolder = o3EBasedVolumeSnapshot.CreateVolumeImageHeaderHolder();
                            VolumeImageHeaderLight volumeImageHeader = volumeImageHeaderHolder.ReadVolumeImageHeaderLight();
                            // Throwing here routes a null light header to the catch below, so it
                            // is logged with the snapshot name and no image is created.
                            if (volumeImageHeader == null)
                            {
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to read volume image header from O3E volume snapshot '{0}'", o3EVolumeSnapshot.Specification.Name));
                            }
                            IVolumeImage volumeImage = _volumeImageFactory.Create(_repository, agentAssociation, o3EBasedVolumeSnapshot, volumeImageHeader);
                            // Searches all images added so far, across every agent. A matching Id
                            // is logged as an error together with the earlier image's deleted
                            // state, but the new image is still added below, so two entries can
                            // share an Id.
                            IVolumeImageInternal duplicate = VolumeImages.FirstOrDefault(x => x.Id == volumeImage.Id);
                            if (duplicate != null)
                            {
                                _logger.Error("Repository contains a volume image {0} which is {1} and which is a duplicate of volume image {2}", duplicate.NameForLog, duplicate.IsDeleted ? "deleted" : "not deleted", ((IVolumeImageInternal)volumeImage).NameForLog);
                            }
                            VolumeImages.Add((IVolumeImageInternal)volumeImage);
                        }
                        catch (Exception exception)
                        {
                            _logger.ErrorException(exception, "Failed to create a volume image from O3E volume snapshot '{0}'", o3EVolumeSnapshot.Specification.Name);
                        }
                    }
                }
                _logger.Debug("Finished creating volume images for agent '{0}'", agentAssociation.AgentDisplayName);
                // A report after each agent means each log entry's counter figures cover only that
                // agent's snapshots.
                ReportAndResetPerformanceCounters(string.Format(CultureInfo.InvariantCulture, "Loading volume images for agent '{0}'", agentAssociation.AgentDisplayName));
            }
            stopwatch.Stop();
            _logger.Info("Creating volume images for '{0}' agents from repository '{1}' took '{2}'", agents.Count, _repository.Name, stopwatch.Elapsed);
        }

        /// <summary>
        /// Collects the cache, O3E and memory counters for full headers, light headers and snapshot
        /// specifications into one multi-line log entry. It then resets them so the next report
        /// starts from zero.
        /// </summary>
        protected override void ReportAndResetPerformanceCounters(string whatExactlyFinished)
        {
            O3EPerformanceCounters performanceCounters = O3EPerformanceCounters.Instance;
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromCacheCounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromO3ECounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromMemoryCounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromCacheCounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromO3ECounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromMemoryCounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromCacheCounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromO3ECounter.Report());
            stringBuilder.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromMemoryCounter.Report());
            _logger.Info("\nOperation '{0}' has finished. It's time for boring performance report:\n'{1}'", whatExactlyFinished, stringBuilder.ToString());
            performanceCounters.ResetAll();
        }

        protected override void OnLoadingTaskCompleted(Task repositoryLoadTask)
        {
            // This branch runs only when the task did not complete successfully and carries an
            // exception. It logs and rethrows that AggregateException, so the base handler is
            // never reached in that case.
            if (!repositoryLoadTask.IsCompletedSuccessfully() && repositoryLoadTask.Exception != null)
            {
                _logger.ErrorException(repositoryLoadTask.Exception, "Loading snapshots from O3E repository failed");
                throw repositoryLoadTask.Exception;
            }
            base.OnLoadingTaskCompleted(repositoryLoadTask);
        }
    }
}
