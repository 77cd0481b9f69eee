/*
 * Migrates the volume images of one agent into a target repository by handing groups of images to
 * group migrators. Initialize must run exactly once before Migrate or CalculateTotalProgress: it
 * lets the derived class prepare, gathers images and builds a plan when the agent is still
 * processing, then creates, logs and initializes the migrators. Migrate locks every image of every
 * migrator, runs the migrators in list order, and raises LastChainMigrated after the group with
 * the latest timestamp. It then logs corrupted images, optionally verifies the migrated data and
 * lets the derived class finish; locks and migrators are released in a finally block. Per-image
 * status callbacks from the migrators are serialized through one lock. Derived classes can call
 * CheckDuplicatesAndReassignEpochNumbers to renumber images whose epoch numbers collide or break a
 * chain.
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
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No! I will not obey you, you're just a machine!")]
	internal abstract class AgentMigrationWorkerBase : IDisposable
    {
		/// <summary>
		/// One logger shared by every worker instance.
		/// </summary>
		private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Agent-level progress record that supplies the name, id, status and LastChainMigrated
        /// flag used throughout the worker.
        /// </summary>
        private readonly AgentMigrationProgressInfo _agentMigrationProgress;
        private readonly MigrationConfiguration _migrationConfiguration;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Locks taken in OnJobStarted; UnlockImages disposes and clears them, so a second release
        /// finds an empty list.
        /// </summary>
        private readonly IList<IVolumeImageLock> _volumeImageLocks;

        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IBufferService _bufferService;

        /// <summary>
        /// Progress callback handed unchanged to every group migrator; the worker never invokes it
        /// itself.
        /// </summary>
        private readonly Action<ulong> _progress;
        /// <summary>
        /// Guards the per-image status change together with its write, so that one callback's
        /// update and write complete before another callback's begins.
        /// </summary>
        private readonly object _progressLock;

        /// <summary>
        /// Assigned in Initialize and null before it; every public method except Initialize checks
        /// _initialized first.
        /// </summary>
        private IList<IVolumeImageGroupMigrator> _migrators;

        /// <summary>
        /// Filled only when the agent status is Processing at initialization; otherwise it stays
        /// empty.
        /// </summary>
        private readonly List<IVolumeImage> _volumeImagesToMigrate = new List<IVolumeImage>();
        private bool _initialized;

        protected AgentMigrationWorkerBase(
            AgentMigrationProgressInfo agentMigrationProgressInfo,
            MigrationConfiguration migrationConfiguration,
            IRecoveryPointsStorage recoveryPointsStorage,
            IConfigurationService configurationService,
            IVolumeImageFactory volumeImageFactory,
            IO3ERepository targetRepository,
            IEventGenerator eventGenerator,
            IBufferService bufferService,
            Action<ulong> progress)
        {
            _agentMigrationProgress = agentMigrationProgressInfo;
            _migrationConfiguration = migrationConfiguration;
            _recoveryPointsStorage = recoveryPointsStorage;
            _configurationService = configurationService;
            _volumeImageFactory = volumeImageFactory;

            // The repository must implement IO3ERepositoryInternal, otherwise the cast throws
            // InvalidCastException during construction.
            TargetRepository = (IO3ERepositoryInternal)targetRepository;

            _eventGenerator = eventGenerator;
            _bufferService = bufferService;
            _progress = progress;

            _progressLock = new object();
            _volumeImageLocks = new List<IVolumeImageLock>();
        }

        /// <summary>
        /// Raised at most once per call path through OnLastChainMigrated, and only while the
        /// progress record does not already say the last chain is migrated.
        /// </summary>
        public event EventHandler LastChainMigrated;

        protected IRecoveryPointsStorage RecoveryPointsStorage
        {
            get { return _recoveryPointsStorage; }
        }

        protected IO3ERepositoryInternal TargetRepository { get; set; }

        protected IConfigurationService ConfigurationService
        {
            get { return _configurationService; }
        }

        public void Initialize()
        {
            _logger.Debug(
                "Initializing agent migration worker. Agent name: '{0}'",
                _agentMigrationProgress.AgentDisplayName);

            // A second call throws, so the image list and migrators are never built twice.
            if (_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationAlreadyInitialized);
            }

            // Runs before the status is read and receives the progress record, so anything the
            // derived class changes in it affects the check below.
            PerformClientSpecificInitialization(_agentMigrationProgress);

            // Only an agent still in Processing state gets its images gathered and a plan built;
            // for other states the derived class creates migrators from its own data.
            if (_agentMigrationProgress.Status == MigrationStatus.Processing)
            {
                _volumeImagesToMigrate.AddRange(GetVolumesToMigrate(_agentMigrationProgress.AgentId));
                BuildMigrationPlan(_volumeImagesToMigrate);
            }

            _migrators = CreateVolumeImagesMigrators();
            if (!_migrators.Any())
            {
                _logger.Warn("There are no volume images to migrate");
            }
            else
            {
                // The agent association is written only when at least one migrator exists.
                WriteAgentAssociation();
                LogAgentMigrators(_migrators);
            }

            // _initialized is set only after every migrator initialized without throwing; an
            // exception leaves the worker uninitialized.
            _migrators.ForEach(x => x.Initialize());
            _initialized = true;
        }

        public void Migrate(CancellationToken cancellationToken)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationWorkerNotInitialized);
            }

            // Locking sits outside the try block, so if it throws partway, the locks already taken
            // stay held until Dispose releases them.
            OnJobStarted();

            try
            {
                if (_migrators.Any())
                {
                    // Latest group timestamp; for example, with groups at T1 and T2 where T1 < T2,
                    // the event fires right after the T2 group finishes. Several groups sharing T2
                    // each trigger the check.
                    var latestCreatedTime = _migrators.Max(x => x.GroupDateTime);
                    foreach (var m in _migrators)
                    {
                        m.Migrate(cancellationToken);
                        _logger.Debug("Set contains repetitive recovery points status for the agent: '{0}'", _agentMigrationProgress.AgentDisplayName);

                        if (m.GroupDateTime == latestCreatedTime)
                        {
                            OnLastChainMigrated();
                        }
                    }
                }
                else
                {
                    // With no migrators the agent still counts as having its last chain migrated,
                    // so the event is raised directly.
                    OnLastChainMigrated();
                }

              // Reached only when every migrator finished; an exception from a migrator skips the
              // logging, data check and MigrationFinished and goes straight to finally.
              LogCorruptedVolumeImagesIfAny();

                // Perform checks of migrated data integrity.
                CheckMigratedData();

                // Call abstract method, so the derived class would be able to finalize its operations.
                MigrationFinished();
            }
            finally
            {
                // Releases image locks and disposes migrators whether migration succeeded, failed
                // or was cancelled.
                OnJobEnded();
            }
        }

        /// <summary>
        /// Throws until Initialize has run, because the migrators do not exist before then.
        /// </summary>
        public ulong CalculateTotalProgress()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigrationWorkerNotInitialized);
            }

            // Sums each migrator's total as a long and casts the sum to ulong; for example, totals
            // of 100 and 250 give 350.
            var total = (ulong)_migrators.Sum(x => (long)x.CalculateTotalProgress());
            return total;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposing repeats OnJobEnded, releasing any locks still held.
        /// </summary>
        protected virtual void Dispose(bool dispoing)
        {
            _logger.Debug("Disposing agent migration worker");
            OnJobEnded();
        }

        /// <summary>
        /// Marks the image Corrupted with no remaining work, writes that under the progress lock,
        /// then raises a machine-level event outside the lock.
        /// </summary>
        protected virtual void OnCorruptedVolumeImageEncountered(VolumeImageMigrationProgressInfo info)
        {
            OperationWithAgentMigrationProgress(() =>
            {
                info.MigrationState = VolumeImageMigrationStatus.Corrupted;
                info.TotalWork = 0;
                WriteVolumesMigrationProgress(info);
            });

            // Generate event - some of the volumes failed to migrate
            _eventGenerator.GenerateEvent<MachineMigrationEncounteredCorruptedDataEvent, MachineMigrationDetailsInfo>(
                new MachineMigrationDetailsInfo(_agentMigrationProgress.AgentDisplayName));
        }

        /// <summary>
        /// Takes an exclusive migration lock on every image of every migrator before any migrator
        /// runs.
        /// </summary>
        protected virtual void OnJobStarted()
        {
            _migrators.ForEach(x => LockImages(x.VolumeImages));
        }

        /// <summary>
        /// Unlocks first, then disposes each migrator.
        /// </summary>
        protected virtual void OnJobEnded()
        {
            UnlockImages();
            _migrators.ForEach(x => x.Dispose());
        }

        /// <summary>
        /// Writes migrator-reported progress unchanged, under the shared lock.
        /// </summary>
        protected virtual void OnVolumeImageMigrationProgress(VolumeImageMigrationProgressInfo info)
        {
            OperationWithAgentMigrationProgress(() => WriteVolumesMigrationProgress(info));
        }

        /// <summary>
        /// Sets the image state to Processing before the write, inside the lock.
        /// </summary>
        protected virtual void OnVolumeImageMigrationStarted(VolumeImageMigrationProgressInfo info)
        {
            OperationWithAgentMigrationProgress(() =>
            {
                info.MigrationState = VolumeImageMigrationStatus.Processing;
                WriteVolumesMigrationProgress(info);                
            });
        }

        /// <summary>
        /// A finished image is recorded as Succeeded with zero remaining work.
        /// </summary>
        protected virtual void OnVolumeImageMigrationFinished(VolumeImageMigrationProgressInfo info)
        {
            OperationWithAgentMigrationProgress(() =>
            {
                info.MigrationState = VolumeImageMigrationStatus.Succeeded;
                info.TotalWork = 0;
                WriteVolumesMigrationProgress(info);
            });
        }
        
        /// <summary>
        /// Returns the agent's images to migrate; called from Initialize only when status is
        /// Processing.
        /// </summary>
        protected abstract List<IVolumeImage> GetVolumesToMigrate(Guid agentId);

        /// <summary>
        /// Receives the same list stored in _volumeImagesToMigrate, before migrators are created.
        /// </summary>
        protected abstract void BuildMigrationPlan(List<IVolumeImage> volumeImages);

        /// <summary>
        /// Builds the migrators, typically through CreateVolumeGroupImagesMigrator; an empty list
        /// is allowed.
        /// </summary>
        protected abstract IList<IVolumeImageGroupMigrator> CreateVolumeImagesMigrators();

        /// <summary>
        /// Called after all migrators, the corrupted-image log and the data check have completed
        /// without throwing.
        /// </summary>
        protected abstract void MigrationFinished();

        protected abstract void PerformClientSpecificInitialization(AgentMigrationProgressInfo agentMigrationProgress);

        /// <summary>
        /// Persists one image's progress; always invoked while holding the progress lock.
        /// </summary>
        protected abstract void WriteVolumesMigrationProgress(VolumeImageMigrationProgressInfo migrationProgress);

        /// <summary>
        /// Source images whose migrated counterparts CheckMigratedData looks up.
        /// </summary>
        protected abstract IEnumerable<IVolumeImage> GetOriginalVolumeImages();

        /// <summary>
        /// Progress entries of images marked corrupted, used only for the warning log.
        /// </summary>
        protected abstract IList<VolumeImageMigrationProgressInfo> GetCorruptedVolumeImageProgressInfos();

        /// <summary>
        /// The group's timestamp is taken from the first image, so volumeImages must not be empty,
        /// or First throws. The four On... methods are passed as callbacks, so the migrator's
        /// status reports return through the shared progress lock.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "I'm greedy. I want all that classes!")]
        protected IVolumeImageGroupMigrator CreateVolumeGroupImagesMigrator(
            IList<IVolumeImage> volumeImages,
            IList<VolumeImageMigrationProgressInfo> migrationProgressCollection)
        {
           // We assume that all volume images in the collection belongs to the same agent.
           var newCreatedTimestamp = volumeImages.First().UtcCreatedTimestamp;
           var associatedAgent = new AgentAssociation
           {
               AgentDisplayName = _agentMigrationProgress.AgentDisplayName,
               AgentId = _agentMigrationProgress.AgentId,
           };

           // Return volume images migrator for volume images belonging to every individual agent.
           return new VolumeImageGroupMigrator(
               newCreatedTimestamp,
               (IO3EVolumeSnapshotRegistryInternal)TargetRepository.VolumeSnapshotRegistry,
               _bufferService,
               _volumeImageFactory,
               TargetRepository,
               _recoveryPointsStorage,
               associatedAgent,
               _migrationConfiguration,
               volumeImages,
               _progress,
               migrationProgressCollection,
               OnVolumeImageMigrationProgress,
               OnVolumeImageMigrationStarted,
               OnVolumeImageMigrationFinished,
               OnCorruptedVolumeImageEncountered);
        }

        /// <summary>
        /// Works in three passes: copy epoch numbers from image headers into the progress entries,
        /// collect per driver volume the images whose epochs collide or whose successors point
        /// elsewhere, then give those images fresh numbers above the highest epoch stored for that
        /// volume.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1500:VariableNamesShouldNotMatchFieldNames",
            MessageId = "CS$<>8__locals2",
            Justification = "It's ok.")]
        [SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity",
            Justification = "This is my favorite style cop warning!")]
        [SuppressMessage(
            "Microsoft.Maintainability", 
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "This is my favorite style cop warning!")]
        protected void CheckDuplicatesAndReassignEpochNumbers(
            IList<VolumeImageMigrationProgressInfo> volumeImageProgresses,
            List<IVolumeImage> volumeImagesToMigrate)
        {
            // Each progress entry must match exactly one image by ReallyUniqueId; Single throws on
            // zero or several matches.
            foreach (var progressInfo in volumeImageProgresses)
            {
                var imageToMigrate = volumeImagesToMigrate.Single(x => x.ReallyUniqueId == progressInfo.VolumeImageReallyUniqueId);
                var header = imageToMigrate.ReadHeader();

                progressInfo.ReassignedEpoch = header.ReplayInfo.Number;
                progressInfo.ReassignedParentEpoch = header.ReplayInfo.PreviousImageNumber;
                progressInfo.ReassignedRestoredEpoch = header.ReplayInfo.RestoredImageNumber;
            }

            // Images needing a new epoch, keyed by DriverVolumeId; one image can be added more
            // than once, and the progress-entry set built later removes the repeats.
            var duplicatedVolumeImages = new Dictionary<Guid, IList<IVolumeImage>>();
            var groupedByVolumeId = volumeImagesToMigrate.GroupBy(x => x.DriverVolumeId);
            foreach (var pairGroup in groupedByVolumeId)
            {
                var epochNumGrouopedVolumeImages = pairGroup.GroupBy(x => x.EpochNumber);
                foreach (var epochNumGroup in epochNumGrouopedVolumeImages)
                {
                    // For example, epochs 4 at t1, 5 at t2, 5 at t3 and 6 at t4 form a group of
                    // two images with epoch 5; the one at t2 is kept and the one at t3 is
                    // collected.
                    var duplicatedImages = epochNumGroup.OrderBy(x => x.UtcCreatedTimestamp).ToList();
                    if (duplicatedImages.Count <= 1)
                    {
                        continue;
                    }

                    if (!duplicatedVolumeImages.ContainsKey(duplicatedImages.First().DriverVolumeId))
                    {
                        duplicatedVolumeImages.Add(duplicatedImages.First().DriverVolumeId, new List<IVolumeImage>());
                    }

                    var duplicates = duplicatedImages.Skip(1).ToList();
                    duplicatedVolumeImages[duplicatedImages.First().DriverVolumeId].AddRange(duplicates);

                    // Continuing the example, the oldest duplicate is t3, so every image of the
                    // volume created after t3 is also collected, here epoch 6 at t4.
                    var oldestDuplicate = duplicates.Min(x => x.UtcCreatedTimestamp);
                    duplicatedVolumeImages[duplicatedImages.First().DriverVolumeId].AddRange(
                        pairGroup.Where(x => x.UtcCreatedTimestamp > oldestDuplicate));
                }

                // Every image with successors must have all of them record the same previous
                // epoch, or the method throws; if that epoch differs from the image's own, for
                // instance an image with epoch 7 whose successors say 6, the image is collected.
                var imagesToReassign = pairGroup.OrderBy(x => x.UtcCreatedTimestamp);
                foreach (var image in imagesToReassign)
                {
                    var nextImages = image.NextImages.ToList();
                    if (!nextImages.Any())
                    {
                        continue;
                    }

                    var expectedParentEpoch = nextImages.First().PreviousEpochNumber;

                    if (nextImages.Any(x => x.PreviousEpochNumber != expectedParentEpoch))
                    {
                        throw new InvalidOperationException(O3ELocalization.MigrationResolveRelativesFailed);
                    }

                    var notExistingIncrementalImage = image.EpochNumber != expectedParentEpoch;
                    if (notExistingIncrementalImage)
                    {
                        if (!duplicatedVolumeImages.ContainsKey(image.DriverVolumeId))
                        {
                            duplicatedVolumeImages.Add(image.DriverVolumeId, new List<IVolumeImage>());
                        }

                        duplicatedVolumeImages[image.DriverVolumeId].Add(image);
                    }
                }
            }

            // Numbering is independent per driver volume.
            foreach (var driverId in duplicatedVolumeImages.Keys)
            {
                var driverIdlocal = driverId;
                // New numbers start one past the highest epoch stored for this volume; if the
                // highest is 12, collected images get 13, 14 and so on. Last throws if storage
                // holds no image for the volume.
                var epochNumerToReassign = _recoveryPointsStorage.FindVolumeImages(x => x.DriverVolumeId == driverIdlocal).Select(x => x.EpochNumber).OrderBy(x => x).Last() + 1;
                // The set keeps one progress entry per collected image even when an image was
                // collected several times.
                var volumeImageProgressInfos = new HashSet<VolumeImageMigrationProgressInfo>(volumeImageProgresses.Where(x => duplicatedVolumeImages[driverId].Any(y => x.VolumeImageReallyUniqueId == y.ReallyUniqueId)));
                // Creation order makes parents receive new numbers before the children that refer
                // to them.
                var orderedVolumeImageProgressInfos = volumeImageProgressInfos.OrderBy(x => x.VolumeImageCreationTimestamp);
                var imagesProcessed = new HashSet<VolumeImageMigrationProgressInfo>();

                // Advances the shared counter for each entry, so numbers are consecutive in
                // creation order.
                Action<VolumeImageMigrationProgressInfo> reassignEpoch = (info) =>
                {
                    info.ReassignedEpoch = epochNumerToReassign++;

                    // Update info for the parent image
                    if (info.ReassignedParentEpoch != 0)
                    {
                        // Get migrated volume 
                        var image = volumeImagesToMigrate.Single(x => x.ReallyUniqueId == info.VolumeImageReallyUniqueId);
                        // The parent epoch is replaced only when the parent was itself renumbered
                        // earlier in this pass; otherwise the header value copied in the first
                        // pass stays.
                        var parentImage = image.PreviousImage;

                        if (parentImage != null)
                        {
                            var parentInfo = imagesProcessed.SingleOrDefault(x => x.VolumeImageReallyUniqueId == parentImage.ReallyUniqueId);
                            if (parentInfo != null)
                            {
                                info.ReassignedParentEpoch = parentInfo.ReassignedEpoch;
                            }
                        }
                    }

                    // Update info for the incremental image - which becomes restored
                    if (info.ReassignedRestoredEpoch != 0)
                    {
                        // Get migrated volume 
                        var thisImage = volumeImagesToMigrate.Single(x => x.ReallyUniqueId == info.VolumeImageReallyUniqueId);

                        // The restored image is found among the images to migrate by matching
                        // agent, image Id and the header's restored image number.
                        var image = volumeImagesToMigrate
                            .FirstOrDefault(x => x.AgentId == thisImage.AgentId && 
                                                 x.Id == thisImage.Id &&
                                                 x.EpochNumber == thisImage.Header.ReplayInfo.RestoredImageNumber);

                        // As with the parent, the restored epoch changes only if that image was
                        // renumbered earlier in this pass.
                        if (image != null)
                        {
                            var parentInfo = imagesProcessed.SingleOrDefault(x => x.VolumeImageReallyUniqueId == image.ReallyUniqueId);
                            if (parentInfo != null)
                            {
                                info.ReassignedRestoredEpoch = parentInfo.ReassignedEpoch;
                            }
                        }
                    }

                    // Recorded after its own number is set, so later entries can pick up that
                    // number.
                    imagesProcessed.Add(info);
                };

                foreach (var volumeImageProgressInfo in orderedVolumeImageProgressInfos)
                {
                    reassignEpoch(volumeImageProgressInfo);
                }
            }
        }

        /// <summary>
        /// Stores the agent name and id as custom metadata under the key "agent" in the target
        /// repository.
        /// </summary>
        private void WriteAgentAssociation()
        {
            var associatedAgent = new AgentAssociation
            {
                AgentDisplayName = _agentMigrationProgress.AgentDisplayName,
                AgentId = _agentMigrationProgress.AgentId,
            };

            TargetRepository.WriteAgentCustomMetadata(_agentMigrationProgress.AgentId, "agent", associatedAgent);
        }

        /// <summary>
        /// Does not set the progress flag itself, so repeated calls raise the event again unless
        /// something else sets LastChainMigrated on the record.
        /// </summary>
        private void OnLastChainMigrated()
        {
            if ((LastChainMigrated != null) && !_agentMigrationProgress.LastChainMigrated)
            {
                _logger.Debug(
                    "Last chain of recovery points has been migrated for the agent : '{0}'",
                    _agentMigrationProgress.AgentDisplayName);

                LastChainMigrated(this, null);
            }
        }

        /// <summary>
        /// Skipped unless enabled in configuration. Each original image is looked up in the target
        /// repository by agent, driver volume and its original epoch number; a missing image or one
        /// of size zero fails the whole migration with AgentMigrationException.
        /// </summary>
        private void CheckMigratedData()
        {
            if (!_migrationConfiguration.PerformMigratedDataCheck)
            {
                return;
            }

            var originalVolumeImages = GetOriginalVolumeImages();

            var anyMigratedVolumeIssues = originalVolumeImages
                .Select(x => RecoveryPointsStorage.FindVolumeImage(x.AgentId, x.DriverVolumeId, x.EpochNumber, TargetRepository.Id))
                .Any(migratedVolumeImage => (migratedVolumeImage == null) || (migratedVolumeImage.Size == 0));

            if (anyMigratedVolumeIssues)
            {
                throw new AgentMigrationException(O3ELocalization.MigratedDataCorrupted);
            }
        }

        /// <summary>
        /// Every per-image progress update goes through here, so all of them share one lock.
        /// </summary>
        private void OperationWithAgentMigrationProgress(Action action)
        {
            lock (_progressLock)
            {
                action();
            }
        }

        /// <summary>
        /// Each lock is both exclusive and tagged for migration, and is kept so UnlockImages can
        /// dispose it.
        /// </summary>
        private void LockImages(IEnumerable<IVolumeImage> volumeImages)
        {
            foreach (var image in volumeImages)
            {
                _volumeImageLocks.Add(image.LockImage(VolumeImageLockPurposeFlags.ExclusiveLock | VolumeImageLockPurposeFlags.Migration));
            }
        }

        /// <summary>
        /// Clearing after disposal keeps a later call from disposing the same locks twice.
        /// </summary>
        private void UnlockImages()
        {
            foreach (var il in _volumeImageLocks)
            {
                il.Dispose();
            }

            _volumeImageLocks.Clear();
        }

        /// <summary>
        /// Builds one warning with a numbered block per corrupted image, resolving each image by
        /// its unique id.
        /// </summary>
        private void LogCorruptedVolumeImagesIfAny()
        { 
            var corruptedVolumeImages = GetCorruptedVolumeImageProgressInfos();
            if (!corruptedVolumeImages.Any())
            {
                return;
            }

            const string CorruptedVolumeImagesExistMessage =
                "Next volume images are corrupted and for that reason has not been migrated:\n {0}";

            var imageMigrateStatus = new StringBuilder();

            for (int i = 0; i < corruptedVolumeImages.Count; i++)
            {
                imageMigrateStatus.AppendFormat(CultureInfo.InvariantCulture, "--- [{0}] ---\n", i);
                var corruptedVolumeImage = corruptedVolumeImages[i];
                var imageName = _recoveryPointsStorage.FindVolumeImageByReallyUniqueId(corruptedVolumeImage.VolumeImageReallyUniqueId);
                // An id that storage no longer resolves is reported as not found, and its name and
                // id lines are skipped.
                if (imageName == null)
                {               
                    imageMigrateStatus.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "Volume image with unique id: {0} has not been found.",
                        corruptedVolumeImage.VolumeImageReallyUniqueId);

                    continue;
                }

                imageMigrateStatus.AppendFormat(CultureInfo.InvariantCulture, "Volume image name: {0}\n", imageName.DisplayName);
                imageMigrateStatus.AppendFormat(CultureInfo.InvariantCulture, "Volume image id: {0}\n", imageName.Id);
            }
            _logger.Warn(CorruptedVolumeImagesExistMessage, imageMigrateStatus.ToString());
        }

        /// <summary>
        /// Debug summary listing, per migrator, the group timestamp and the display names of its
        /// volume images.
        /// </summary>
        private void LogAgentMigrators(IEnumerable<IVolumeImageGroupMigrator> migrators)
        {
            const string LogMessage =
                "Volume images migrators for the agent: '{0}'\n{1}";

            var message = new StringBuilder();
            foreach (var m in migrators)
            {
                message.AppendFormat(CultureInfo.InvariantCulture, "\nVolume image group with UTCCreatedTimeStamp :'{0}'", m.GroupDateTime);
                message.AppendFormat(CultureInfo.InvariantCulture, "\nVolume images in group: ");

                foreach (var image in m.VolumeImages)
                {
                    message.Append(image.VolumeDisplayName).Append(' ');
                }
            }

            _logger.Debug(LogMessage, _agentMigrationProgress.AgentDisplayName, message.ToString());
        }
    }
}
