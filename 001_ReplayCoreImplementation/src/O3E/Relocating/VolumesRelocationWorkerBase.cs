/*
 * Moves one agent's volume images into a target repository, with the subclass choosing which
 * images move and how they are grouped. Initialize must be called once before Migrate or
 * CalculateTotalProgress. It gives the subclass its progress record, builds a plan while the
 * status is Planning, and creates one relocator per group. Migrate locks every image of every
 * relocator, runs the relocators in list order, and raises LastChainMigrated. It then logs
 * corrupted images, optionally verifies the migrated data, and unlocks the images in a finally
 * block. The relocators report progress through callbacks, which take a shared lock before the
 * subclass writes the progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.O3E.DR;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Relocating
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No! I will not obey you, you're just a machine!")]
    internal abstract class VolumesRelocationWorkerBase : IVolumesRelocationWorker, IDisposable
    {
        /// <summary>
        /// Filled from GetVolumesToRelocate, and only while the status is Planning; otherwise it
        /// stays empty.
        /// </summary>
        private readonly List<IVolumeImage> _volumeImagesToMigrate;
        private readonly VolumesRelocationProgressInfo _volumesRelocationProgress;
        private readonly VolumesRelocationConfiguration _volumesRelocationConfiguration;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Holds the locks taken in OnJobStarted until UnlockImages disposes and clears them.
        /// </summary>
        private readonly IList<IVolumeImageLock> _volumeImageLocks;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IBufferService _bufferService;
        private readonly Action<UInt64> _progress;
        /// <summary>
        /// Lets only one relocator callback change a progress record and call
        /// WriteVolumesRelocationProgress at a time.
        /// </summary>
        private readonly object _progressLock;
        /// <summary>
        /// Built once in Initialize; Migrate, CalculateTotalProgress and OnJobStarted all read it,
        /// so they depend on Initialize having run.
        /// </summary>
        private IList<IVolumeImageGroupRelocator> _relocators;
        private bool _initialized;
        /// <summary>
        /// Initialize calls these hooks in this order: PerformClientSpecificInitialization, then
        /// GetVolumesToRelocate and BuildRelocationPlan (only while Planning), then
        /// CreateVolumeImagesRelocators. RelocationFinished runs only after a Migrate that ends
        /// without an exception.
        /// </summary>
        protected abstract List<IVolumeImage> GetVolumesToRelocate(Guid agentId);
        protected abstract void BuildRelocationPlan(List<IVolumeImage> volumeImages);
        protected abstract IList<IVolumeImageGroupRelocator> CreateVolumeImagesRelocators();
        protected abstract void RelocationFinished();
        protected abstract void PerformClientSpecificInitialization(VolumesRelocationProgressInfo volumesRelocationProgress);
        protected abstract void WriteVolumesRelocationProgress(VolumeImageRelocationProgressInfo relocationProgress);
        protected abstract IEnumerable<IVolumeImage> GetOriginalVolumeImages();
        protected abstract IList<VolumeImageRelocationProgressInfo> GetCorruptedVolumeImageProgressInfos();
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="VolumesRelocationWorkerBase" /> class.
        /// </summary>
        protected VolumesRelocationWorkerBase(VolumesRelocationProgressInfo volumesRelocationProgressInfo, VolumesRelocationConfiguration volumesRelocationConfiguration, IRecoveryPointsStorage recoveryPointsStorage, IConfigurationService configurationService, IVolumeImageFactory volumeImageFactory, IO3ERepository targetRepository, IEventGenerator eventGenerator, IBufferService bufferService, Action<UInt64> progress)
        {
            _volumesRelocationProgress = volumesRelocationProgressInfo;
            _volumesRelocationConfiguration = volumesRelocationConfiguration;
            _recoveryPointsStorage = recoveryPointsStorage;
            _configurationService = configurationService;
            _volumeImageFactory = volumeImageFactory;
            _volumeImagesToMigrate = new List<IVolumeImage>();
            // The cast throws InvalidCastException unless the repository also implements
            // IO3ERepositoryInternal. That interface supplies VolumeSnapshotRegistry and
            // WriteAgentCustomMetadata.
            TargetRepository = (IO3ERepositoryInternal)targetRepository;
            _eventGenerator = eventGenerator;
            _bufferService = bufferService;
            _progress = progress;
            _progressLock = new object();
            _volumeImageLocks = new List<IVolumeImageLock>();
        }

        /// <summary>
        /// Gets or sets target repository.
        /// </summary>
        protected IO3ERepositoryInternal TargetRepository { get; set; }

        protected IRecoveryPointsStorage RecoveryPointsStorage { get { return _recoveryPointsStorage; } }
        protected IConfigurationService ConfigurationService { get { return _configurationService; } }

        public event EventHandler LastChainMigrated;

        public void Initialize()
        {
            _logger.Debug("Initializing agent migration worker. Agent name: '{0}'", _volumesRelocationProgress.AgentDisplayName);

            // A second call throws before any hook runs, so relocators are never created twice.
            if (_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationAlreadyInitialized);
            }

            PerformClientSpecificInitialization(_volumesRelocationProgress);

            // Outside the Planning status the subclass is expected to rebuild relocators from
            // state it already holds, so no new images are listed or planned.
            if (_volumesRelocationProgress.Status == RelocationStatus.Planning)
            {
                //Initialize listed volumes migration
                _volumeImagesToMigrate.AddRange(GetVolumesToRelocate(_volumesRelocationProgress.AgentId));
                BuildRelocationPlan(_volumeImagesToMigrate);
            }

            _relocators = CreateVolumeImagesRelocators();

            if (!_relocators.Any())
            {
                _logger.Warn("There are no volume images to migrate");
            }
            else
            {
                // The "agent" metadata is written to the target only when at least one relocator
                // exists.
                WriteAgentAssociation();
                LogAgentMigrators(_relocators);
            }

            // Each relocator is initialized even when the list is empty, which does nothing;
            // _initialized is set only if every step above succeeded.
            _relocators.ForEach(x => x.Initialize());
            _initialized = true;
        }

        public void Migrate(CancellationToken cancellationToken)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationWorkerNotInitialized);
            }
            //Before migration prevent relative volume images to be removed.
            OnJobStarted();
            try
            {
                if (_relocators.Any())
                {
                    // The newest group timestamp marks the last chain. Every relocator whose
                    // GroupDateTime equals it triggers OnLastChainMigrated after it finishes.
                    DateTime lastGroupUtcTime = _relocators.Max(x => x.GroupDateTime);
                    foreach (IVolumeImageGroupRelocator volumeImageMigrator in _relocators)
                    {
                        //Migrate particular volume image with help of an appropriate volume image migrator
                        volumeImageMigrator.Relocate(cancellationToken);
                        _logger.Debug("Set contains repetitive recovery points status for the agent: '{0}'", _volumesRelocationProgress.AgentDisplayName);

                        if (volumeImageMigrator.GroupDateTime == lastGroupUtcTime)
                        {
                            OnLastChainMigrated();
                        }
                    }
                }
                else
                {
                    // With nothing to move, the last chain counts as migrated at once, so
                    // subscribers still get the notification.
                    OnLastChainMigrated();
                }

                // Corrupted images are only logged here. CheckMigratedData may still throw and
                // stop RelocationFinished from running.
                LogCorruptedVolumeImagesIfAny();
                CheckMigratedData();

                RelocationFinished();
            }
            finally
            {
                OnJobEnded();
            }
        }

        public UInt64 CalculateTotalProgress()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationWorkerNotInitialized);
            }
            // Sums each relocator's own total; each value goes through long before the result is
            // cast back to UInt64.
            UInt64 totalProgress = (ulong)_relocators.Sum(x => (long)x.CalculateTotalProgress());
            return totalProgress;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases any image locks still held. Because UnlockImages clears its list, calling this
        /// after Migrate's own OnJobEnded does nothing more.
        /// </summary>
        protected virtual void Dispose(bool dispoing)
        {
            _logger.Debug("Disposing agent migration worker");
            OnJobEnded();
        }

        /// <summary>
        /// Marks the image Skipped with zero remaining work under the progress lock, then raises a
        /// corrupted-data event for the agent. The event is raised once per corrupted image.
        /// </summary>
        protected virtual void OnCorruptedVolumeImageEncountered(VolumeImageRelocationProgressInfo info)
        {
            OperationWithAgentRelocationProgress(() =>
            {
                info.RelocationState = VolumeImageRelocationStatus.Skipped;
                info.TotalWork = 0;
                WriteVolumesRelocationProgress(info);
            });

            _eventGenerator.GenerateEvent<MachineMigrationEncounteredCorruptedDataEvent, MachineMigrationDetailsInfo>(
                new MachineMigrationDetailsInfo(_volumesRelocationProgress.AgentDisplayName));
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I'm greedy. I want all that classes!")]
        protected IVolumeImageGroupRelocator CreateVolumeGroupImagesRelocator(IList<IVolumeImage> volumeImages, IList<VolumeImageRelocationProgressInfo> migrationProgressCollection)
        {
            // The group time comes from the first image, so the list must be non-empty, and its
            // images are expected to share one creation time, as GroupVolumeImagesByCreationTime
            // produces.
            DateTime groupDateTime = volumeImages.First().UtcCreatedTimestamp;
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = _volumesRelocationProgress.AgentDisplayName,
                AgentId = _volumesRelocationProgress.AgentId
            };

            // The callbacks passed here are how the relocator reports image start, progress,
            // finish and corruption back into this worker's shared progress lock.
            var migrator = new VolumeImageGroupRelocator(groupDateTime, (IO3EVolumeSnapshotRegistryInternal)TargetRepository.VolumeSnapshotRegistry, _bufferService, _volumeImageFactory, TargetRepository, _recoveryPointsStorage, agentAssociation, _volumesRelocationConfiguration, volumeImages, _progress, migrationProgressCollection, OnVolumeImageRelocationProgress, OnVolumeImageRelocationStarted, OnVolumeImageRelocationFinished, OnCorruptedVolumeImageEncountered);

            return migrator;
        }

        /// <summary>
        /// Cuts the list into runs of consecutive images with the same creation time, keeping input
        /// order. Times A, A, B, A give three groups: [A, A], [B], [A]. Equal times that are not
        /// adjacent are not merged. First() throws on an empty list.
        /// </summary>
        protected static IEnumerable<IList<IVolumeImage>> GroupVolumeImagesByCreationTime(IList<IVolumeImage> volumeImages)
        {
            List<List<IVolumeImage>> volumeImagesGroupsConsequently = new List<List<IVolumeImage>>();

            List<IVolumeImage> currentGroup = new List<IVolumeImage>();
            var groupCreationTimestamp = volumeImages.First().UtcCreatedTimestamp;

            foreach (IVolumeImage volumeImage in volumeImages)
            {
                if (volumeImage.UtcCreatedTimestamp != groupCreationTimestamp)
                {
                    volumeImagesGroupsConsequently.Add(currentGroup);
                    currentGroup = new List<IVolumeImage>();
                    groupCreationTimestamp = volumeImage.UtcCreatedTimestamp;
                }

                currentGroup.Add(volumeImage);
            }

            // The last run is never closed inside the loop, so it is added here.
            volumeImagesGroupsConsequently.Add(currentGroup);

            return volumeImagesGroupsConsequently;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is my favorite style cop warning!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This is my favorite style cop warning!")]
        protected void CheckDuplicatesAndReassignEpochNumbers(IList<VolumeImageRelocationProgressInfo> volumeImageProgresses, List<IVolumeImage> volumeImagesToMigrate)
        {
            foreach (var progressInfo in volumeImageProgresses)
            {
                // Single throws if a progress info matches no image, or more than one, by
                // ReallyUniqueId.
                var image = volumeImagesToMigrate.Single(x => x.ReallyUniqueId == progressInfo.VolumeImageReallyUniqueId);

                progressInfo.ReassignedEpoch = image.EpochNumber;
                progressInfo.ReassignedParentEpoch = image.PreviousEpochNumber;
            }

            // Lets collect duplicate volume images and reassign their epoch numbers later. Main idea is that we will try to leave only latest image in a chain as it is, because in some cases actual full recovery point could be stored as incremental, while duplicate would be moved to previous node. This may happen in case of some unexpected duplication.
            // And we will reassign epoch numbers of all other duplicate volumeImages.
            Dictionary<Guid, IList<IVolumeImage>> duplicatedVolumeImages = new Dictionary<Guid, IList<IVolumeImage>>();

            // Now lets sort images by driverVolumeIds
            var imagesByDriverVolumeIds = volumeImagesToMigrate.GroupBy(x => x.DriverVolumeId);

            // And then sort images by driverVolumeIds and look epoch numbers. So if we have multiple same driverVolumeIds but different epochs - we can continue. Otherwise there is some duplicates and we should reassign them.
            foreach (var driverVolumeImages in imagesByDriverVolumeIds)
            {
                // Within one driver volume, every extra image sharing an epoch is a duplicate.
                // Take epochs 1@t1, 2@t2, 2@t3, 3@t4: the epoch-2 group sorts to [t2, t3], so t3
                // is collected.
                var groupedByEpochNumbers = driverVolumeImages.GroupBy(x => x.EpochNumber);
                foreach (var groupedByEpochNumberVolumeImages in groupedByEpochNumbers)
                {
                    var volumeImages = groupedByEpochNumberVolumeImages.OrderBy(x => x.UtcCreatedTimestamp).ToList();

                    if (volumeImages.Count <= 1)
                    {
                        continue;
                    }
                    // Reassign duplicates, based on created timestamp
                    if (!duplicatedVolumeImages.ContainsKey(volumeImages.First().DriverVolumeId))
                    {
                        duplicatedVolumeImages.Add(volumeImages.First().DriverVolumeId, new List<IVolumeImage>());
                    }
                    // The earliest image of a clashing epoch keeps its number, and only the later
                    // ones are collected.
                    var toBeAdded = volumeImages.Skip(1).ToList();

                    duplicatedVolumeImages[volumeImages.First().DriverVolumeId].AddRange(toBeAdded);

                    // Lets find the oldest recovery point, cause all next recovery points which were made after this one should be duplicated. So mark them to be rebasing.
                    var oldestDuplicate = toBeAdded.Min(x => x.UtcCreatedTimestamp);

                    // Also collects every image of this volume created after the earliest
                    // duplicate. In the example that is t4 (epoch 3), whose chain hangs off the
                    // duplicate. An image can be added more than once; the progress lookup below
                    // removes the repeats.
                    duplicatedVolumeImages[volumeImages.First().DriverVolumeId].AddRange(driverVolumeImages.Where(x => x.UtcCreatedTimestamp > oldestDuplicate));
                }

                // Make sure us next recovery points points on right parents after reassign epoch numbers;
                foreach (var volumeImage in driverVolumeImages.OrderBy(x => x.UtcCreatedTimestamp))
                {
                    // Every child of an image must name the same parent epoch, or the chain cannot
                    // be resolved and an exception is thrown.
                    var nextImages = volumeImage.NextImages.ToList();
                    if (nextImages.Any())
                    {
                        uint expectedParentEpoch = nextImages.First().PreviousEpochNumber;
                        if (nextImages.Any(x => x.PreviousEpochNumber != expectedParentEpoch))
                        {
                            throw new InvalidOperationException(O3ELocalization.MigrationResolveRelativesFailed);
                        }

                        // Current image have duplicate and should be reassigned
                        if (volumeImage.EpochNumber != expectedParentEpoch)
                        {
                            if (!duplicatedVolumeImages.ContainsKey(volumeImage.DriverVolumeId))
                            {
                                duplicatedVolumeImages.Add(volumeImage.DriverVolumeId, new List<IVolumeImage>());
                            }

                            duplicatedVolumeImages[volumeImage.DriverVolumeId].Add(volumeImage);
                        }
                    }
                }
            }

            // Reassign
            foreach (var driverId in duplicatedVolumeImages.Keys)
            {
                Guid id = driverId;
                // New numbers start one past the highest epoch storage already records for this
                // driver volume. If storage has 1, 2, 2, 3, reassignment begins at 4.
                var existingEpochNumbers = _recoveryPointsStorage.FindVolumeImages(x => x.DriverVolumeId == id).Select(x => x.EpochNumber);
                uint epochNumerToReassign = existingEpochNumbers.OrderBy(x => x).Last() + 1;

                // Takes the progress infos of the collected images, without repeats, ordered by
                // creation time. Parents are then numbered before their children.
                var vims = new HashSet<VolumeImageRelocationProgressInfo>(volumeImageProgresses.Where(x => duplicatedVolumeImages[driverId].Any(y => x.VolumeImageReallyUniqueId == y.ReallyUniqueId))).OrderBy(x => x.VolumeImageCreationTimestamp).ToList();
                // we should pass this list through to make sure we set right parent epochs
                HashSet<VolumeImageRelocationProgressInfo> imagesProcessed = new HashSet<VolumeImageRelocationProgressInfo>();

                Action<VolumeImageRelocationProgressInfo> assigneEpochNumbersAndParentEpochNumbers = info =>
                {
                    // In the example, t3 receives 4 and t4 receives 5; the counter is shared
                    // across all of this volume's images.
                    info.ReassignedEpoch = epochNumerToReassign++;
                    // A parent epoch of 0 is treated as no parent and left alone.
                    if (info.ReassignedParentEpoch != 0)
                    {
                        var imageToPathEpoch = volumeImagesToMigrate.Single(x => x.ReallyUniqueId == info.VolumeImageReallyUniqueId);
                        var parentImage = imageToPathEpoch.PreviousImage;

                        if (parentImage != null)
                        {
                            // If the parent was already renumbered in this pass, the child now
                            // points at its new epoch (t4's parent becomes 4). Otherwise the
                            // parent epoch copied at the start stays.
                            var parentImageProgressInfo = imagesProcessed.SingleOrDefault(x => x.VolumeImageReallyUniqueId == parentImage.ReallyUniqueId);
                            if (parentImageProgressInfo != null)
                            {
                                info.ReassignedParentEpoch = parentImageProgressInfo.ReassignedEpoch;
                            }
                        }
                    }
                    imagesProcessed.Add(info);
                };

                foreach (var volumeImageRelocationProgressInfo in vims)
                {
                    assigneEpochNumbersAndParentEpochNumbers(volumeImageRelocationProgressInfo);
                }
            }
        }

        /// <summary>
        /// Takes one lock per image across all relocators; Migrate calls it before any relocation
        /// starts.
        /// </summary>
        protected virtual void OnJobStarted()
        {
            _relocators.ForEach(x => LockImages(x.VolumeImages));
        }

        protected virtual void OnJobEnded()
        {
            UnlockImages();
        }

        protected virtual void OnVolumeImageRelocationProgress(VolumeImageRelocationProgressInfo info)
        {
            OperationWithAgentRelocationProgress(() => WriteVolumesRelocationProgress(info));
        }

        protected virtual void OnVolumeImageRelocationStarted(VolumeImageRelocationProgressInfo info)
        {
            OperationWithAgentRelocationProgress(() =>
            {
                // Set under the progress lock, so the state change and its write cannot interleave
                // with another callback's write.
                info.RelocationState = VolumeImageRelocationStatus.InProgress;
                WriteVolumesRelocationProgress(info);
            });
        }

        protected virtual void OnVolumeImageRelocationFinished(VolumeImageRelocationProgressInfo info)
        {
            OperationWithAgentRelocationProgress(() =>
            {
                info.RelocationState = VolumeImageRelocationStatus.Completed;
                // Zero remaining work lets a finished image stop adding to progress.
                info.TotalWork = 0;
                WriteVolumesRelocationProgress(info);
            });
        }

        private void WriteAgentAssociation()
        {
            var agentAssociation = new AgentAssociation
            {
                AgentDisplayName = _volumesRelocationProgress.AgentDisplayName,
                AgentId = _volumesRelocationProgress.AgentId
            };

            // Stored under the key "agent" for this agent id, so the target repository can tie the
            // migrated data to its agent.
            TargetRepository.WriteAgentCustomMetadata(_volumesRelocationProgress.AgentId, "agent", agentAssociation);
        }

        private void OnLastChainMigrated()
        {
            // Does nothing when no handler is attached or when the progress record already says
            // the last chain was migrated. The event passes null event arguments.
            if (LastChainMigrated != null
                && !_volumesRelocationProgress.LastChainMigrated)
            {
                _logger.Debug("Last chain of recovery points has been migrated for the agent : '{0}'", _volumesRelocationProgress.AgentDisplayName);
                LastChainMigrated(this, null);
            }
        }

        private void CheckMigratedData()
        {
            if (!_volumesRelocationConfiguration.PerformMigratedDataCheck)
            {
                return;
            }

            // Looks up each original image in the target repository by agent, driver volume and
            // original epoch number. A missing result or one of size zero makes the whole
            // migration fail.
            var migratedVolumes = GetOriginalVolumeImages();
            bool migratedImageExists = migratedVolumes.Select(x => _recoveryPointsStorage.FindVolumeImage(x.AgentId, x.DriverVolumeId, x.EpochNumber, TargetRepository.Id))
                                                        .Any(migratedVolumeImage => migratedVolumeImage == null ||
                                                                                    migratedVolumeImage.Size == 0);

            if (migratedImageExists)
            {
                throw new AgentRelocationException(O3ELocalization.MigratedDataCorrupted);
            }
        }

        private void OperationWithAgentRelocationProgress(Action action)
        {
            lock (_progressLock)
            {
                action();
            }
        }

        private void LockImages(IEnumerable<IVolumeImage> volumeImages)
        {
            foreach (var image in volumeImages)
            {
                // The lock covers both relatives migration and metadata; each returned lock is
                // kept so UnlockImages can dispose it.
                var imageLock = image.LockImage(VolumeImageLockPurposeFlags.RelativesMigration | VolumeImageLockPurposeFlags.Metadata);
                _volumeImageLocks.Add(imageLock);
            }
        }

        private void UnlockImages()
        {
            foreach (var imageLock in _volumeImageLocks)
            {
                imageLock.Dispose();
            }

            // Clearing keeps a later OnJobEnded or Dispose from disposing the same locks again.
            _volumeImageLocks.Clear();
        }

        private void LogCorruptedVolumeImagesIfAny()
        {
            var volumeImageProgresses = GetCorruptedVolumeImageProgressInfos();
            if (!volumeImageProgresses.Any())
            {
                return;
            }

            // Lists each corrupted image by index, with its name and id, or notes that storage no
            // longer finds it. The whole list is one warning.
            const string errorMessage = "Next volume images are corrupted and for that reason has not been migrated:\n {0}";

            var sb = new StringBuilder();
            for (int i = 0; i < volumeImageProgresses.Count; i++)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "--- [{0}] ---\n", i);

                var progress = volumeImageProgresses[i];
                var image = _recoveryPointsStorage.FindVolumeImageByReallyUniqueId(progress.VolumeImageReallyUniqueId);
                if (image == null)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "Volume image with unique id: {0} has not been found.", progress.VolumeImageReallyUniqueId);
                }
                else
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "Volume image name: {0}\n", image.DisplayName);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "Volume image id: {0}\n", image.Id);
                }
            }
            _logger.Warn(errorMessage, sb.ToString());
        }

        private void LogAgentMigrators(IEnumerable<IVolumeImageGroupRelocator> migrators)
        {
            var sb = new StringBuilder();

            // Logs each relocator's group time and the display names of its images at debug level.
            const string errorMessage = "Volume images migrators for the agent: '{0}'\n{1}";

            foreach (var migrator in migrators)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\nVolume image group with UTCCreatedTimeStamp :'{0}'", migrator.GroupDateTime);

                sb.AppendFormat(CultureInfo.InvariantCulture, "\nVolume images in group: ");
                foreach (var volumeImage in migrator.VolumeImages)
                {
                    sb.Append(volumeImage.VolumeDisplayName).Append(' ');
                }
            }
            _logger.Debug(errorMessage, _volumesRelocationProgress.AgentDisplayName, sb.ToString());
        }
    }
}
