/*
 * Migrates a batch of volume images into a target repository as one group. After construction,
 * Initialize must run once. It matches each image to its progress entry by unique id, sets that
 * entry's starting TotalWork, and builds one VolumeImageMigrator per image with a lazily invoked
 * snapshot builder and a flush callback that lowers TotalWork. Migrate then runs those migrators
 * in parallel, up to the configured limit. For each image it reports the start, migrates the
 * content, commits, registers the result in recovery point storage and reports the finish, or
 * reports corruption on a dedupe volume error. CalculateTotalProgress sums the remaining work
 * across the progress entries, and Dispose releases every migrator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// Class used to migrate a batch of volume images to the cloud.
    /// </summary>
    internal class VolumeImageGroupMigrator : IVolumeImageGroupMigrator
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IO3EVolumeSnapshotRegistryInternal _snapshotRegistry;

        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;

        private readonly IBufferService _bufferService;

        private readonly IVolumeImageFactory _volumeImageFactory;

        private readonly IRecoveryPointsStorage _recoveryPointsStorage;

        private readonly IO3ERepository _targetRepository;

        private readonly AgentAssociation _agentAssociation;

        private readonly MigrationConfiguration _migrationConfiguration;

        /// <summary>
        /// One migrator per volume image. It is filled only by Initialize and iterated by Migrate
        /// and Dispose.
        /// </summary>
        private readonly IDictionary<IVolumeImage, IVolumeImageMigrator> _migrators;

        /// <summary>
        /// Progress entries that this class both reads and changes. Each image in the group must
        /// have exactly one entry carrying its unique id.
        /// </summary>
        private readonly IList<VolumeImageMigrationProgressInfo> _volumeImageProgresses;

        private readonly IEnumerable<IVolumeImage> _volumeImages;

        private readonly Action<VolumeImageMigrationProgressInfo> _volumeImageDataFlushed;

        /// <summary>
        /// Passed unchanged to every migrator built in Initialize.
        /// </summary>
        private readonly Action<ulong> _progress;

        private readonly Action<VolumeImageMigrationProgressInfo> _volumeImageMigrationStarted;

        private readonly Action<VolumeImageMigrationProgressInfo> _volumeImageMigrationFinished;

        private readonly Action<VolumeImageMigrationProgressInfo> _volumeImageCorruptedAction;

        private readonly DateTime _groupDateTime;

        private bool _initialized;

        /// <param name="groupDateTime"> time that was maximal for volume images in group - preserve it between migrator restarts</param>
        /// <param name="snapshotRegistry"> see <code>IO3EVolumeSnapshotRegistryInternal</code> </param>
        /// <param name="bufferService"> see <code>IBufferService</code> </param>
        /// <param name="volumeImageFactory"> see <code>IVolumeImageFactory</code> </param>
        /// <param name="targetRepository"> repository where migrated volume images will be created </param>
        /// <param name="volumeImages"> volume images to migrate </param>
        /// <param name="progress"> a progress action that will be called </param>
        /// <param name="volumeImageProgresses"> progress info for all volume image migration </param>
        /// <param name="volumeImageDataFlushed"> event invoked when each volume image is flushed </param>
        /// <param name="volumeImageMigrationStarted"> invoked when migrating each volume image has started</param>
        /// <param name="volumeImageMigrationFinished"> invoked when migrating each volume image has finished </param>
        /// <param name="volumeImageCorruptedAction"> action that is invoked when a volume image is found to be corrupted </param>
        public VolumeImageGroupMigrator(DateTime groupDateTime, IO3EVolumeSnapshotRegistryInternal snapshotRegistry,
                                        IBufferService bufferService, IVolumeImageFactory volumeImageFactory,
                                        IO3ERepository targetRepository, IRecoveryPointsStorage recoveryPointsStorage,
                                        AgentAssociation agentAssociation,
                                        MigrationConfiguration migrationConfiguration,
                                        IEnumerable<IVolumeImage> volumeImages, Action<ulong> progress,
                                        IList<VolumeImageMigrationProgressInfo> volumeImageProgresses,
                                        Action<VolumeImageMigrationProgressInfo> volumeImageDataFlushed,
                                        Action<VolumeImageMigrationProgressInfo> volumeImageMigrationStarted,
                                        Action<VolumeImageMigrationProgressInfo> volumeImageMigrationFinished,
                                        Action<VolumeImageMigrationProgressInfo> volumeImageCorruptedAction)
        {
            _groupDateTime = groupDateTime;
            _snapshotRegistry = snapshotRegistry;
            _bufferService = bufferService;
            _volumeImageFactory = volumeImageFactory;
            _targetRepository = targetRepository;
            _recoveryPointsStorage = recoveryPointsStorage;
            _agentAssociation = agentAssociation;
            _migrationConfiguration = migrationConfiguration;
            _volumeImageProgresses = volumeImageProgresses;
            // The sequence is copied once, so later enumeration always sees the same images even
            // if the source is lazy or changes afterwards.
            _volumeImages = volumeImages.ToList();
            _volumeImageDataFlushed = volumeImageDataFlushed;
            _progress = progress;
            _volumeImageMigrationStarted = volumeImageMigrationStarted;
            _volumeImageMigrationFinished = volumeImageMigrationFinished;
            _volumeImageCorruptedAction = volumeImageCorruptedAction;
            _migrators = new Dictionary<IVolumeImage, IVolumeImageMigrator>();
            // The builder factory is resolved from the global container rather than injected, so
            // it must be registered before this object is created.
            _volumeSnapshotBuilderFactory = Container.Current.Resolve<IO3EVolumeSnapshotBuilderFactory>();
        }

        /// <inheritdoc />
        public IEnumerable<IVolumeImage> VolumeImages => _volumeImages;

        /// <inheritdoc />
        public DateTime GroupDateTime => _groupDateTime;

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
                         Justification = "It's ok")]
        public void Initialize()
        {
            foreach (IVolumeImage volumeImage in _volumeImages)
            {
                // Single throws if an image has no progress entry or more than one. A mismatched
                // list therefore stops Initialize partway, with some migrators already added.
                var migrationProgressInfo = _volumeImageProgresses.Single(x =>
                                                                              x.VolumeImageReallyUniqueId ==
                                                                              volumeImage.ReallyUniqueId);
                var volumeImageInternal = (IVolumeImageInternal) volumeImage;
                // An image is migrated as incremental only when it is not a base image and is not
                // marked to be migrated as a base. Either condition alone gives a non-incremental
                // snapshot.
                bool incremental = !migrationProgressInfo.IncrementalAsBase && !volumeImage.IsBaseImage;
                // The builder is created inside the migrator through this delegate, not here, so
                // no snapshot builder exists until the migrator invokes it.
                Func<IO3EVolumeSnapshotRawBuilderMigration> createSnapshotBuilderFunc =
                    () =>
                        _volumeSnapshotBuilderFactory.CreateSnapshotMigration(_snapshotRegistry,
                                                                              volumeImageInternal,
                                                                              incremental,
                                                                              migrationProgressInfo.ReassignedEpoch,
                                                                              migrationProgressInfo.
                                                                                  ReassignedParentEpoch,
                                                                              migrationProgressInfo.
                                                                                  ReassignedRestoredEpoch);
                _logger.Debug("Initializing volume image: '{0}'. Is volume image incremental: '{1}'",
                              volumeImage.DisplayName, incremental);

                // For an incremental migrated as a base, only allocated data counts. For example,
                // 1000 set bits in the allocation bitmap give 1000 × 8192 = 8,192,000 bytes.
                // Otherwise the whole volume size counts.
                if (migrationProgressInfo.IncrementalAsBase)
                {
                    using (IVolumeImageReadOnlyFullRawMount volumeImageMount = volumeImage.MountReadOnlyFullRaw())
                    {
                        migrationProgressInfo.TotalWork = volumeImageMount.GetAllocatedBlocks().CountSetBits() * 8192ul;
                    }
                }
                else
                {
                    migrationProgressInfo.TotalWork = volumeImage.Size;
                }

                // Each flush subtracts the bytes written from TotalWork, so TotalWork tracks the
                // work remaining. The lock on the entry keeps concurrent flushes and the external
                // callback from seeing a half-updated value.
                Action<uint> volumeImageDataFlushedForThisVolumeImage = dataWrittenThisTime =>
                {
                    lock (migrationProgressInfo)
                    {
                        migrationProgressInfo.TotalWork -= dataWrittenThisTime;

                        _volumeImageDataFlushed?.Invoke(migrationProgressInfo);
                    }
                };
                var migrator = new VolumeImageMigrator(volumeImageDataFlushedForThisVolumeImage,
                                                       _progress, _agentAssociation, _targetRepository, volumeImage,
                                                       createSnapshotBuilderFunc,
                                                       _bufferService, _volumeImageFactory, _recoveryPointsStorage,
                                                       migrationProgressInfo.IncrementalAsBase,
                                                       migrationProgressInfo.ReassignedEpoch,
                                                       migrationProgressInfo.ReassignedParentEpoch,
                                                       migrationProgressInfo.ReassignedRestoredEpoch);
                // Dictionary.Add throws on a repeated image. A second Initialize call therefore
                // fails on the first image, after already resetting that image's TotalWork.
                _migrators.Add(volumeImage, migrator);
            }

            _initialized = true;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "migrator",
                         Justification = "Absolutely correct")]
        public void Migrate(CancellationToken cancellationToken)
        {
            // Migrate requires Initialize. Without it the dictionary would be empty and no image
            // would be migrated.
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigratorNotInitialized);
            }

            // The same token stops new images from being scheduled and is also handed to each
            // migrator so running ones can stop. MaxParallelMigrations caps how many images
            // migrate at once.
            var parallelizeOptions = new ParallelOptions
                                     {
                                         CancellationToken = cancellationToken,
                                         MaxDegreeOfParallelism = (int)_migrationConfiguration.MaxParallelMigrations
                                     };

            try
            {
                Parallel.ForEach(_migrators, parallelizeOptions,
                                 migrator =>
                                     MigrateVolumeImageContent(migrator.Value, parallelizeOptions.CancellationToken));
            }
            catch (AggregateException e)
            {
                // If any inner failure is a cancellation, that exception is rethrown on its own so
                // callers can treat the whole call as cancelled. Otherwise the AggregateException
                // propagates with all of its failures.
                Exception oce = e.Flatten().InnerExceptions.FirstOrDefault(x => x is OperationCanceledException);
                if (oce != null)
                {
                    throw oce;
                }

                throw;
            }
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "migrator",
                         Justification = "Absolutely correct")]
        public ulong CalculateTotalProgress()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigratorNotInitialized);
            }

            // Each entry's TotalWork is converted to float before summing, and the total is
            // truncated to ulong. The sum covers every entry in the list passed in, not only the
            // entries matched in Initialize.
            return (ulong) _volumeImageProgresses.Sum(x => (float) x.TotalWork);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Migrators that already ran were also disposed in MigrateVolumeImageContent, so
                // their Dispose is called a second time here.
                foreach (var migrator in _migrators)
                {
                    migrator.Value.Dispose();
                }
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Absolutely correct")]
        private void MigrateVolumeImageContent(IVolumeImageMigrator volumeImageMigrator, CancellationToken cancellationToken)
        {
            // Placeholder entry, so the corrupted callback receives an object even if the lookup
            // below has not completed.
            var volumeImageMigrationInformation = new VolumeImageMigrationProgressInfo();
            
            try
            {
                volumeImageMigrationInformation =
                    _volumeImageProgresses.Single(x =>
                                                      x.VolumeImageReallyUniqueId ==
                                                      volumeImageMigrator.OriginalVolumeImage.ReallyUniqueId);
                // The finished callback fires only after the migrated image is committed and added
                // to recovery point storage; a failure in either step skips it.
                _volumeImageMigrationStarted(volumeImageMigrationInformation);
                volumeImageMigrator.MigrateVolumeImageContent(cancellationToken);
                IVolumeImageInternal migratorVolumeImage = volumeImageMigrator.CommitToStorage();
                _recoveryPointsStorage.AddVolumeImage(migratorVolumeImage);
                _volumeImageMigrationFinished(volumeImageMigrationInformation);
            }
            catch (DedupeVolumeManagerException)
            {
                // A dedupe volume error marks only this image as corrupted and is swallowed, so
                // the parallel loop carries on with the other images. Any other exception
                // propagates into Migrate's AggregateException.
                _volumeImageCorruptedAction(volumeImageMigrationInformation);
            }
            finally
            {
                // The migrator is disposed whether its image succeeded, was corrupted or failed.
                volumeImageMigrator.Dispose();
            }
        }
    }
}
