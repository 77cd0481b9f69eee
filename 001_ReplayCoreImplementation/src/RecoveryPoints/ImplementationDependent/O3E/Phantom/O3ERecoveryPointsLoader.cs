/*
 * Fills the shared VolumeImages collection from an O3E repository in two phases, and reports
 * progress for both as one operation. First the repository's snapshot registry is loaded. Then
 * each stored agent is handled in parallel, and each of its volume snapshots is turned into a
 * volume image from its light header. A failure on one snapshot is logged and skipped.
 * Process-wide O3E performance counters are reset at the start, and a report is logged and the
 * counters reset after each phase and after each agent.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public class O3ERecoveryPointsLoader : RecoveryPointsLoaderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IO3ERepository _repository;
        private readonly IVolumeImageFactory _volumeImageFactory;
        /// <summary>
        /// Holds the Ids already added by this loader, so that duplicates found during parallel
        /// agent processing can be detected.
        /// </summary>
        private readonly ConcurrentSortedSet<string> _loadedImages;
        
        public O3ERecoveryPointsLoader(IRecoveryPointsStorage recoveryPointsStorage, IO3ERepository repository, IRecoveryPointsFactory recoveryPointsFactory, IVolumeImageFactory volumeImageFactory)
            : base(recoveryPointsStorage, repository, recoveryPointsFactory)
        {
            _repository = repository;
            _volumeImageFactory = volumeImageFactory;
            _loadedImages = new ConcurrentSortedSet<string>();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _loadedImages.Dispose();
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok here")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "If loading of one volume image faied, we don't want to fail everything")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Everytime I explain to you why Dispose should not be called but now I ask you just to leave me alone")]
        protected override void LoadRepositoryVolumeImages(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            var snapshotRegistry = _repository.VolumeSnapshotRegistry;
            var performanceCounters = O3EPerformanceCounters.Instance;

            performanceCounters.ResetAll();
            var sw = new Stopwatch();
            sw.Start();

            // Both values stay 0 until the registry's first progress callback sets them. If Load
            // never invokes the callback, the second phase reports counts against a total of 0.
            var totalImages = (ulong)0;
            var halfOfTotalImages = (ulong)0;

            // Registry loading fills the first half of the progress range. For example, with y =
            // 100 and x = 60, the callback reports 30 of 100, which is 30 percent.
            snapshotRegistry.Load(cancellationToken, (x, y) =>
            {
                if (totalImages == 0)
                {
                    halfOfTotalImages = y;
                    totalImages = 2 * y;
                }
                progressCallback(x / 2, y);
            });
            sw.Stop();
            _logger.Info("Loading O3E snapshots from repository '{0}' took '{1}'", _repository.Name, sw.Elapsed);
            ReportAndResetPerformanceCounters("Loading snapshots");

            var agents = snapshotRegistry.GetStoredAgents().ToList();
            _logger.Info("There '{0}' agents stored in repository '{1}'", agents.Count, _repository.Name);

            sw.Restart();
            // Agents are processed at the same time, so VolumeImages, _loadedImages and the
            // performance counters are used from several threads.
            Parallel.ForEach(agents, agentId =>
            {
                var associationMetadata = snapshotRegistry.ReadAgentCustomMetadata<AgentAssociation>(agentId, "agent");
                var snapshots = snapshotRegistry.GetAgentSnapshots(agentId);
                // If the agent's association metadata is missing, a minimal association is built
                // with the agent Id as its display name, so its snapshots still load.
                if (associationMetadata == null)
                {
                    _logger.Warn("Agent association is null, will try create it manually");
                    associationMetadata = new AgentAssociation()
                    {
                        AgentId = agentId,
                        AgentDisplayName = agentId.ToString()
                    };
                }

                _logger.Debug("Started creating volume images for agent '{0}'", associationMetadata.AgentDisplayName);

                // Every volume snapshot of the agent is visited, whatever snapshot group it sits
                // under in the per-agent map.
                foreach (var volumeSnapshot in snapshots.Values.SelectMany(x => x.Values))
                {
                    try
                    {
                        var volumeSnapshotWrapper = new O3EBasedVolumeSnapshot(volumeSnapshot);
                        var holder = volumeSnapshotWrapper.CreateVolumeImageHeaderHolder();
                        var volumeImageHeader = holder.ReadVolumeImageHeaderLight();
                        // A missing light header is turned into an exception, so the catch below
                        // logs it and skips this snapshot.
                        if (volumeImageHeader == null)
                        {
                            throw new InvalidOperationException(
                                string.Format(CultureInfo.InvariantCulture,
                                              "Failed to read volume image header from O3E volume snapshot '{0}'", volumeSnapshot.Specification.Name));
                        }
                        var volumeImage = _volumeImageFactory.Create(_repository, associationMetadata, volumeSnapshotWrapper, volumeImageHeader);

                        var alreadyLoadedImage = _loadedImages.Contains(volumeImage.Id);
                        // A duplicate is only logged. The new image is still added below, so
                        // VolumeImages can hold two images with the same Id.
                        if (alreadyLoadedImage)
                        {
                            var existingImage = VolumeImages.FirstOrDefault(x => x.Id == volumeImage.Id);
                            if (existingImage != null)
                            {
                                _logger.Error("Repository contains a volume image {0} which is {1} and which is a duplicate of volume image {2}", existingImage.NameForLog, existingImage.IsDeleted ? "deleted" : "not deleted", ((IVolumeImageInternal)volumeImage).NameForLog);
                            }
                        }

                        VolumeImages.Add((IVolumeImageInternal)volumeImage);
                        _loadedImages.Add(volumeImage.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Failed to create a volume image from O3E volume snapshot '{0}'", volumeSnapshot.Specification.Name);
                    }
                    // Progress moves on even for snapshots that failed. Continuing the example,
                    // the first image reports 100 of 200, which is 50 percent, and the count rises
                    // from there toward 200.
                    progressCallback(halfOfTotalImages++, totalImages);
                }
                _logger.Debug("Finished creating volume images for agent '{0}'", associationMetadata.AgentDisplayName);
                // The counters are shared by all agents running in parallel. This report covers
                // whatever was counted from any thread since the last reset.
                ReportAndResetPerformanceCounters(string.Format(CultureInfo.InvariantCulture, "Loading volume images for agent '{0}'", associationMetadata.AgentDisplayName));
            });
            sw.Stop();
            _logger.Info("Creating volume images for '{0}' agents from repository '{1}' took '{2}'", agents.Count, _repository.Name, sw.Elapsed);
        }

        /// <summary>
        /// Logs the header, light header and specification counters, each split by cache, O3E and
        /// memory source, and then resets all of them.
        /// </summary>
        protected override void ReportAndResetPerformanceCounters(string whatExactlyFinished)
        {
            var performanceCounters = O3EPerformanceCounters.Instance;
            var report = new StringBuilder();
            
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromCacheCounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromO3ECounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderFromMemoryCounter.Report());
            
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromCacheCounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromO3ECounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeImageHeaderLightFromMemoryCounter.Report());
            
            report.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromCacheCounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromO3ECounter.Report());
            report.AppendLine(performanceCounters.LoadedVolumeSnapshotSpecificationFromMemoryCounter.Report());

            _logger.Info("\nOperation '{0}' has finished. It's time for boring performance report:\n'{1}'", whatExactlyFinished, report.ToString());

            performanceCounters.ResetAll();
        }

        protected override void OnLoadingTaskCompleted(Task repositoryLoadTask)
        {
            // A failed task with an exception is logged and its AggregateException is thrown
            // again, and in that case the base handler is skipped. A task that did not succeed but
            // has no exception falls through to the base handler.
            if (!repositoryLoadTask.IsCompletedSuccessfully() && repositoryLoadTask.Exception != null)
            {
                _logger.ErrorException(repositoryLoadTask.Exception, "Loading snapshots from O3E repository failed");
                throw repositoryLoadTask.Exception;
            }

            base.OnLoadingTaskCompleted(repositoryLoadTask);
        }
    }
}
