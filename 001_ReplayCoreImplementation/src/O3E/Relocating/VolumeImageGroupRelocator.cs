/*
 * Relocates a group of volume images that share one group timestamp into a target repository,
 * running several at once up to a configured limit. Initialize must run first: for each image it
 * finds the matching progress record, sets that record's remaining work, and builds a relocator
 * whose flush callback lowers that work under a lock on the record. Relocate then runs every
 * relocator in parallel, commits each result to recovery point storage, and reports start, finish
 * or corruption through the job callbacks. CalculateTotalProgress sums the remaining work held in
 * the shared progress records.
 */
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.DR;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.O3E.Relocating
{
    internal class VolumeImageGroupRelocator : IVolumeImageGroupRelocator
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        // services and all other dependency from outside
        private readonly IO3EVolumeSnapshotRegistryInternal _snapshotRegistry;
        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;

        private readonly IBufferService _bufferService;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IO3ERepository _targetRepository;
        private readonly AgentAssociation _agentAssociation;
        private readonly VolumesRelocationConfiguration _volumesRelocationConfiguration;

        // migrators created and volume image progress data
        private readonly IDictionary<IVolumeImage, IVolumeImageRelocator> _migrators;
        /// <summary>
        /// Held by reference, not copied: Initialize and the flush callbacks change TotalWork on
        /// these same record objects, so the caller sees the changes.
        /// </summary>
        private readonly IList<VolumeImageRelocationProgressInfo> _volumeImageProgresses;
        /// <summary>
        /// Filled with ToList in the constructor, so Initialize and the VolumeImages property both
        /// see one fixed list even if the caller passed a lazy sequence.
        /// </summary>
        private readonly IEnumerable<IVolumeImage> _volumeImages;

        // job callback functions
        private readonly Action<VolumeImageRelocationProgressInfo> _volumeImageDataFlushed;
        /// <summary>
        /// Passed unchanged to every relocator; this class never calls it itself.
        /// </summary>
        private readonly Action<ulong> _progress;
        private readonly Action<VolumeImageRelocationProgressInfo> _volumeImageRelocationStarted;
        private readonly Action<VolumeImageRelocationProgressInfo> _volumeImageRelocationFinished;
        /// <summary>
        /// Called when an image's relocation throws DedupeVolumeManagerException; that exception is
        /// then swallowed, so the other images in the group keep going.
        /// </summary>
        private readonly Action<VolumeImageRelocationProgressInfo> _volumeImageCorruptedAction;

        // group state
        private readonly DateTime _groupDateTime;
        /// <summary>
        /// Set only after every image has a relocator. If Initialize throws partway through, it
        /// stays false and both Relocate and CalculateTotalProgress refuse to run.
        /// </summary>
        private bool _initialized;

        #endregion

        #region Constructor

        public VolumeImageGroupRelocator(
            DateTime groupDateTime,
            IO3EVolumeSnapshotRegistryInternal snapshotRegistry,
            IBufferService bufferService,
            IVolumeImageFactory volumeImageFactory,
            IO3ERepository targetRepository,
            IRecoveryPointsStorage recoveryPointsStorage,
            AgentAssociation agentAssociation,
            VolumesRelocationConfiguration volumesRelocationConfiguration,
            IEnumerable<IVolumeImage> volumeImages,
            Action<ulong> progress,
            IList<VolumeImageRelocationProgressInfo> volumeImageProgresses,
            Action<VolumeImageRelocationProgressInfo> volumeImageDataFlushed,
            Action<VolumeImageRelocationProgressInfo> volumeImageRelocationStarted,
            Action<VolumeImageRelocationProgressInfo> volumeImageRelocationFinished,
            Action<VolumeImageRelocationProgressInfo> volumeImageCorruptedAction)
        {
            _groupDateTime = groupDateTime;
            _snapshotRegistry = snapshotRegistry;
            _bufferService = bufferService;
            _volumeImageFactory = volumeImageFactory;
            _targetRepository = targetRepository;
            _recoveryPointsStorage = recoveryPointsStorage;
            _agentAssociation = agentAssociation;
            _volumesRelocationConfiguration = volumesRelocationConfiguration;

            _volumeImageProgresses = volumeImageProgresses;
            _volumeImages = volumeImages.ToList();

            _volumeImageDataFlushed = volumeImageDataFlushed;
            _progress = progress;
            _volumeImageRelocationStarted = volumeImageRelocationStarted;
            _volumeImageRelocationFinished = volumeImageRelocationFinished;
            _volumeImageCorruptedAction = volumeImageCorruptedAction;

            _migrators = new Dictionary<IVolumeImage, IVolumeImageRelocator>();
            // Resolved from the IoC container instead of being passed in with the other services.
            _volumeSnapshotBuilderFactory = Common.Ioc.Container.Current.Resolve<IO3EVolumeSnapshotBuilderFactory>();
        }

        #endregion

        #region IRelocatingTaskGroup

        public IEnumerable<IVolumeImage> VolumeImages
        {
            get
            {
                return _volumeImages;
            }
        }

        public DateTime GroupDateTime
        {
            get
            {
                return _groupDateTime;
            }
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "It's ok")]
        public void Initialize()
        {
            // Each image needs exactly one progress record with its ReallyUniqueId, or Single
            // throws. A second call to Initialize throws at Dictionary.Add, because the image is
            // already a key.
            foreach (var volumeImage in _volumeImages)
            {
                // We modified it should have unique id (not repository id)
                var volumeImageRelocationProgressInfo = _volumeImageProgresses
                    .Single(x => x.VolumeImageReallyUniqueId == volumeImage.ReallyUniqueId);

                // Throws InvalidCastException if the image does not also implement
                // IVolumeImageInternal.
                var volumeImageInternal = (IVolumeImageInternal)volumeImage;


                // we need to process it as full always when doing the rebase to O3E (return false on IncrementalAsBase and volumeImage.IsBaseImage
                var incremental =
                    !volumeImageRelocationProgressInfo.IncrementalAsBase && !volumeImage.IsBaseImage;

                // The lambda captures variables declared inside the loop, so each relocator builds
                // its snapshot with its own image, incremental flag and epochs.
                Func<IO3EVolumeSnapshotRawBuilderRelocation> snapshotBuilderCreator = () =>
                    _volumeSnapshotBuilderFactory.CreateSnapshotRelocation(
                        _snapshotRegistry,
                        volumeImageInternal,
                        incremental,
                        volumeImageRelocationProgressInfo.ReassignedEpoch,
                        volumeImageRelocationProgressInfo.ReassignedParentEpoch);

                _logger.Debug(
                    "Initializing volume image: '{0}'. Is volume image incremental: '{1}'",
                    volumeImage.DisplayName, incremental);

                // An image treated as a base sizes its work from the allocated-block bitmap at
                // 8192 bytes per set bit. For example, 1,000 allocated blocks give a TotalWork of
                // 8,192,000.
                if (volumeImageRelocationProgressInfo.IncrementalAsBase)
                {
                    using (var volumeMount = volumeImage.MountReadOnlyFullRaw())
                    {
                        volumeImageRelocationProgressInfo.TotalWork = ((ulong)volumeMount.GetAllocatedBlocks().CountSetBits() * 8192ul);
                    }
                }
                else
                {
                    // Every other image counts its whole Size as the work to do.
                    volumeImageRelocationProgressInfo.TotalWork = volumeImage.Size;
                }
                
                // TotalWork holds the work still remaining, so each flush subtracts what was
                // written. For example, 8,192,000 minus a 65,536-byte flush leaves 8,126,464. The
                // lock keeps updates to one record, and the callback that reads it, from
                // interleaving when flushes come from different threads.
                Action<uint> volumeImageDataFlushed = dataWrittenThisTime =>
                {
                    lock (volumeImageRelocationProgressInfo)
                    {
                        volumeImageRelocationProgressInfo.TotalWork -= dataWrittenThisTime;
                        if (_volumeImageDataFlushed != null)
                        {
                            _volumeImageDataFlushed(volumeImageRelocationProgressInfo);
                        }
                    }
                };

                // The relocator gets the same IncrementalAsBase flag and reassigned epochs that
                // the snapshot builder lambda uses, so both stay consistent for this image.
                var relocator = new VolumeImageRelocator(
                    volumeImageDataFlushed,
                    _progress,
                    _agentAssociation,
                    _targetRepository,
                    volumeImage,
                    snapshotBuilderCreator,
                    _bufferService,
                    _volumeImageFactory,
                    _recoveryPointsStorage,
                    volumeImageRelocationProgressInfo.IncrementalAsBase,
                    volumeImageRelocationProgressInfo.ReassignedEpoch,
                    volumeImageRelocationProgressInfo.ReassignedParentEpoch);

                // Keyed by the original image; Relocate only uses the values.
                _migrators.Add(volumeImage, relocator);
            }
            _initialized = true;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "migrator", Justification = "Absolutely correct")]
        public void Relocate(CancellationToken cancellationToken)
        {
            if (!_initialized)
            {
                // Guards against running before Initialize has built the relocators.
                throw new InvalidOperationException(O3ELocalization.MigratorNotInitialized);
            }

            // The configured limit is cast to int and caps how many images are relocated at once.
            // The token also lets Parallel.ForEach stop starting new images once it is cancelled.
            var options = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = (int)_volumesRelocationConfiguration.MaxParallelRelocations
            };

            try
            {
                // Each dictionary entry runs MigrateVolumeImageContent, which commits, reports and
                // disposes its own relocator.
                Parallel.ForEach(
                    _migrators,
                    options,
                    migrator => MigrateVolumeImageContent(migrator.Value, options.CancellationToken));
            }
            catch (AggregateException ex)
            {
                // Exceptions thrown inside the loop bodies arrive wrapped in an
                // AggregateException. If any of them is a cancellation, that one is rethrown
                // alone, so callers see the job as cancelled rather than as failed.
                var opCanceledException =
                    ex.Flatten().InnerExceptions.FirstOrDefault(e => e is OperationCanceledException);
                if (opCanceledException != null)
                {
                    throw opCanceledException;
                }

                // Any other failure is rethrown as the original aggregate.
                throw;
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "migrator", Justification = "Absolutely correct")]
        public ulong CalculateTotalProgress()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(O3ELocalization.MigratorNotInitialized);
            }

            // Each record's remaining work is converted to float, summed, and truncated to ulong.
            // This covers every record in the shared list, not only those for this group's images.
            var total = _volumeImageProgresses.Sum(x => (float)x.TotalWork);
            return (ulong)total;
        }

        #endregion

        #region Migration

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Absolutely correct")]
        private void MigrateVolumeImageContent(IVolumeImageRelocator volumeImageRelocator, CancellationToken cancellationToken)
        {
            var volumeImageRelocationProgressInfo = new VolumeImageRelocationProgressInfo();

            try
            {
                volumeImageRelocationProgressInfo = _volumeImageProgresses.Single(
                    x => x.VolumeImageReallyUniqueId == volumeImageRelocator.OriginalVolumeImage.ReallyUniqueId);

                // The started callback fires before any content is copied, even if the copy then
                // fails.
                _volumeImageRelocationStarted(volumeImageRelocationProgressInfo);
                volumeImageRelocator.RelocateVolumeImageContent(cancellationToken);

                // The relocated image is committed and added to storage only after all its content
                // is copied. Finished is reported only after both succeed.
                var newVolumeImage = volumeImageRelocator.CommitToStorage();
                _recoveryPointsStorage.AddVolumeImage(newVolumeImage, false);
                _volumeImageRelocationFinished(volumeImageRelocationProgressInfo);
            }
            catch (DedupeVolumeManagerException)
            {
                // A DedupeVolumeManagerException marks only this image as corrupted. Other
                // exceptions pass through to Parallel.ForEach and fail the whole Relocate call.
                _volumeImageCorruptedAction(volumeImageRelocationProgressInfo);
            }
            finally
            {
                // The relocator is disposed whether the image succeeded, was reported corrupted,
                // or threw.
                volumeImageRelocator.Dispose();
            }
        }

        #endregion
    }
}
