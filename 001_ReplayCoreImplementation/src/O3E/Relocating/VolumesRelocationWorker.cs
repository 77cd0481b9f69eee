using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.DR;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.O3E.Relocating
{
    /// <summary>
    ///     Contains logic of relocating volume images from recovery points provider
    ///     to one given relocating repository.
    /// </summary>
    internal class VolumesRelocationWorker : VolumesRelocationWorkerBase
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        //each source volume image should be copied to relocating storage.
        //If incremental volume image's size is too big comparing to its base, 
        //then it should be copied(migrated) as base image. 
        //This is because of data virtualization,
        //otherwise relocated folder could contain single incremental file 
        //with total size of the same size as one full base backup.
        private readonly double _maxIncrementalSizeOfBase;

        private readonly List<IO3EBasedVolumeSnapshot> _migratedSnapshots;
        private readonly IList<VolumeImageRelocationProgressInfo> _progressInfos;
        private readonly List<IVolumeImage> _relocatedVolumeImages;

        private readonly List<IVolumeImage> _volumeImagesToRelocate;

        #endregion

        #region .ctor

        public VolumesRelocationWorker(VolumesRelocationProgressInfo volumesRelocationProgressInfo,
            VolumesRelocationConfiguration volumesRelocationConfiguration,
            IRecoveryPointsStorage recoveryPointsStorage,
            IConfigurationService configurationService,
            IVolumeImageFactory volumeImageFactory,
            IO3ERepository targetRepository,
            IEventGenerator eventGenerator,
            IBufferService bufferService,
            Action<ulong> progress,
            List<IVolumeImage> volumeImagesToRelocate, List<IVolumeImage> relocatedVolumeImages)
            :
                base(volumesRelocationProgressInfo,
                    volumesRelocationConfiguration,
                    recoveryPointsStorage,
                    configurationService,
                    volumeImageFactory,
                    targetRepository,
                    eventGenerator,
                    bufferService,
                    progress)
        {
            _volumeImagesToRelocate = volumeImagesToRelocate;
            _relocatedVolumeImages = relocatedVolumeImages;

            _progressInfos = new List<VolumeImageRelocationProgressInfo>();
            _migratedSnapshots = new List<IO3EBasedVolumeSnapshot>();

            // MaxIncrementalSizeOfBasePercents is a percentage; only values above 1 are used, so 0
            // or 1 falls back to 0.25. For example 40 gives 0.4, meaning an incremental at 40% or
            // more of its chain's base size may be moved as a full image.
            _maxIncrementalSizeOfBase = volumesRelocationConfiguration.MaxIncrementalSizeOfBasePercents > 1
                ? volumesRelocationConfiguration.MaxIncrementalSizeOfBasePercents / 100.0
                : 0.25;
        }

        #endregion

        #region Protected methods

        protected override void OnJobStarted()
        {
            if (_volumeImagesToRelocate.Any(x => !x.IsLocked))
            {
                _logger.Warn(
                    "Relocation job started. Some of volume images are not locked by caller. This is a serious issue.");
            }
            else
            {
                _logger.Info("Relocation job started. All volume images are locked by caller.");
            }
        }

        protected override void OnJobEnded()
        {
            _logger.Info("Relocation job finished. All volume images remain locked.");
        }

        protected override List<IVolumeImage> GetVolumesToRelocate(Guid agentId)
        {
            return _volumeImagesToRelocate;
        }

        protected override void BuildRelocationPlan(List<IVolumeImage> volumeImages)
        {
            var progressInfos = CreateProgresses(volumeImages);

            CheckDuplicatesAndReassignEpochNumbers(progressInfos, volumeImages);

            _progressInfos.AddRange(progressInfos);
        }

        protected override IList<IVolumeImageGroupRelocator> CreateVolumeImagesRelocators()
        {
            var relocators = new List<IVolumeImageGroupRelocator>();

            // Images already marked Success or Error are skipped, so a rerun relocates only
            // unfinished images, in plan order.
            var volumeImagesProgressesToMigrate = _progressInfos
                .Where(
                    x =>
                        x.RelocationState != VolumeImageRelocationStatus.Success &&
                        x.RelocationState != VolumeImageRelocationStatus.Error).OrderBy(y => y.Number);

            if (volumeImagesProgressesToMigrate.Any())
            {
                var volumeImagesToMigrate = new List<IVolumeImage>();

                foreach (var progressInfo in volumeImagesProgressesToMigrate)
                {
                    var volumeImage = RecoveryPointsStorage.FindVolumeImageByReallyUniqueId(
                        progressInfo.VolumeImageReallyUniqueId);

                    if (volumeImage != null)
                    {
                        volumeImagesToMigrate.Add(volumeImage);
                    }
                    else
                    {
                        // This really means that volume image is not in recovery points storage.
                        // That is impossible(!) because volume images to migrate should be found at first.
                        throw new InvalidOperationException(O3ELocalization.RelocationMissingVolume);
                    }
                }

                var migratedVolumeImagesGroupedByBaseBackups = GroupVolumeImagesByCreationTime(volumeImagesToMigrate).ToList();
                relocators.AddRange(
                    migratedVolumeImagesGroupedByBaseBackups.Select(
                        g => CreateVolumeGroupImagesRelocator(g, g.Select(
                            x => volumeImagesProgressesToMigrate.First(y => y.VolumeImageReallyUniqueId == x.ReallyUniqueId)).ToList())));
            }

            return relocators;
        }

        protected override void RelocationFinished()
        {
            // nothing interesting here yet
        }

        protected override void PerformClientSpecificInitialization(VolumesRelocationProgressInfo volumesRelocationProgress)
        {
            // do nothing
        }

        protected override void WriteVolumesRelocationProgress(VolumeImageRelocationProgressInfo relocationProgress)
        {
            // is the right thing to do is to modify progressInfo while relocating it
            _progressInfos.Where(x => x.Equals(relocationProgress))
                .ForEach(
                    x =>
                    {
                        x.IncrementalAsBase = relocationProgress.IncrementalAsBase;
                        x.RelocationState = relocationProgress.RelocationState;
                        x.Number = relocationProgress.Number;
                        x.ReassignedEpoch = relocationProgress.ReassignedEpoch;
                        x.ReassignedParentEpoch = relocationProgress.ReassignedParentEpoch;
                        x.TotalWork = relocationProgress.TotalWork;
                        x.VolumeImageCreationTimestamp = relocationProgress.VolumeImageCreationTimestamp;
                    });
        }

        protected override IEnumerable<IVolumeImage> GetOriginalVolumeImages()
        {
            // Every image must have finished as Success or Error before the originals are given
            // back; any that are unfinished mean the migrated data cannot be relied on.
            if (_progressInfos.Any(x => x.RelocationState == VolumeImageRelocationStatus.NotStarted
                                        || x.RelocationState == VolumeImageRelocationStatus.RelocationInProgress))
            {
                throw new AgentRelocationException(O3ELocalization.MigratedDataCorrupted);
            }

            var imagesToLock = _progressInfos.Where(x => x.RelocationState == VolumeImageRelocationStatus.Success);

            return
                imagesToLock.Select(
                    x => RecoveryPointsStorage.FindVolumeImageByReallyUniqueId(x.VolumeImageReallyUniqueId))
                    .ToList();
        }

        protected override IList<VolumeImageRelocationProgressInfo> GetCorruptedVolumeImageProgressInfos()
        {
            return _progressInfos.Where(x => x.RelocationState == VolumeImageRelocationStatus.Error).ToList();
        }

        protected override void OnVolumeImageRelocationFinished(VolumeImageRelocationProgressInfo info)
        {
            base.OnVolumeImageRelocationFinished(info);

            // The relocated copy's id is the target repository id followed by the source id from
            // its first '#' onward. For example "src#vol#7" becomes TargetRepository.Id +
            // "#vol#7". With no '#', IndexOf returns -1 and Remove throws.
            var uniqueIdInRelocatedStorage = TargetRepository.Id
                                             +
                                             info.VolumeImageReallyUniqueId.Remove(0,
                                                 info.VolumeImageReallyUniqueId.IndexOf('#'));

            var volumeImage = RecoveryPointsStorage.FindVolumeImageByReallyUniqueId(uniqueIdInRelocatedStorage);

            if (volumeImage == null)
            {
                _logger.Error("Something went wrong. Cannot find relocated snapshot");
                return;
            }

            // The relocated copy is flagged obsolete and left uncommitted, so it only counts once
            // the migrating logic commits the collected snapshots.
            volumeImage.UpdateHeader(header =>
            {
                header.IsObsolete = true;
                return true;
            });

            // The cast assumes every image found in the recovery points storage implements
            // IVolumeImageInternal and wraps an O3E snapshot; any other type throws
            // InvalidCastException.
            var snapshot = (IO3EBasedVolumeSnapshot) ((IVolumeImageInternal) volumeImage).VolumeSnapshot;

            // make that snapshot could not be committed to RP storage, because it is done by migrating logic
            snapshot.MarkUncommitted();

            // add this snapshot to list for later committing
            _migratedSnapshots.Add(snapshot);
        }

        #endregion

        #region Private methods

        private IList<VolumeImageRelocationProgressInfo> CreateProgresses(IList<IVolumeImage> volumeImages)
        {
            int number = -1;

            // ShouldCreateBaseFromIncremental looks the base up again for each incremental. An
            // image planned as a full image becomes the base that later images of its chain walk
            // back to.
            IVolumeImage thisChainParentBase = null;
            int thisChainLength = 0;
            var imagesAsBase = new List<IVolumeImage>();

            var result = volumeImages.Select(vi=>
            {
                //migrate as is at first
                var incrementalAsBase = false;

                if (!vi.IsBaseImage && !vi.IsOrphaned)
                {
                    var parent = vi.PreviousImage;

                    // An incremental whose parent is neither being moved now nor already relocated
                    // would have no parent in the target, so it must be written as a full image.
                    if (!volumeImages.Contains(parent) && !_relocatedVolumeImages.Contains(parent))
                    {
                        incrementalAsBase = true;
                    }
                    else//for migrating incremental checking if its size is too big for a storage and hence should be migrated as base
                        if (ShouldCreateBaseFromIncremental(vi, imagesAsBase, ref thisChainParentBase, ref thisChainLength))
                    {
                        // The ratio is for the log only. For example a 3 GB incremental over a 10
                        // GB base gives 30%, and the decision itself is made in
                        // ShouldCreateBaseFromIncremental.
                        var incrementalToBaseRatio = 1.0 * vi.Size / thisChainParentBase.Size;

                        _logger.Debug(
                            "Incremental volume image '{0}' will be migrated as base since it size is {1:p1} of its parent size. When the max threshold for an incremental is {2:p1}",
                            vi.DisplayName, incrementalToBaseRatio, _maxIncrementalSizeOfBase);

                        incrementalAsBase = true;
                        // A promoted image starts a new chain, so the length count starts again.
                        thisChainLength = 0;
                    }
                }

                if (incrementalAsBase)
                {
                    imagesAsBase.Add(vi);
                }

                var progressInfo = new VolumeImageRelocationProgressInfo
                {
                    VolumeImageReallyUniqueId = vi.ReallyUniqueId,
                    RelocationState = VolumeImageRelocationStatus.NotStarted,
                    Number = ++number,
                    IncrementalAsBase = incrementalAsBase,
                    VolumeImageCreationTimestamp = vi.UtcCreatedTimestamp
                };
                return progressInfo;
            }).ToList();

            return result;
        }

        private bool ShouldCreateBaseFromIncremental(IVolumeImage volume, IList<IVolumeImage> imagesAsBase, ref IVolumeImage thisChainParent, ref int chainLength)
        {
            var volumeImageSummaryInfo = volume.GetInfo();
            // Images under 2 GB are never promoted and do not change the chain state.
            if (volumeImageSummaryInfo.Size < MinimalVolumeSizeForCreatingForceBase)
            {
                return false;
            }


            // The base is searched for on every call: the walk stops at the nearest base image or
            // image planned as a full image, and chainLength is the distance to it.
            thisChainParent = null;
            chainLength = 0;
            {
                var list = _relocatedVolumeImages;
                IVolumeImage imageToCorrectAfterRollback = null;
                IVolumeImage currentImage = volume;
                var relatedUploadedWasFound = false;
                while (imageToCorrectAfterRollback == null && currentImage != null)
                {
                    // Each step counts one link, so chainLength becomes the distance from this
                    // image back to its base.
                    chainLength++;

                    // The parent check is done once: if the direct parent was already relocated,
                    // the walk goes on from the relocated copy instead of the source chain.
                    if (!relatedUploadedWasFound && list.Contains(volume.PreviousImage))
                    {
                        currentImage = list.FirstOrDefault(x => x.Equals(volume.PreviousImage));
                        if (currentImage != null)
                        {
                            relatedUploadedWasFound = true;
                        }
                        else
                        {
                            _logger.Error(
                                "Couldn't get relocated volume, that was previously found in list. Very-Very strange!");
                        }
                    }
                    else
                    {
                        currentImage = currentImage.PreviousImage;
                    }

                    if (currentImage != null)
                    {
                        if (currentImage.IsBaseImage || imagesAsBase.Contains(currentImage))
                        {
                            imageToCorrectAfterRollback = currentImage;
                        }
                    }
                }

                if (imageToCorrectAfterRollback != null)
                {
                    thisChainParent = imageToCorrectAfterRollback;
                }
            }

            // All three must hold: a base was found, this image is at least the threshold share of
            // the base size, and the chain is at least 5 long.
            return thisChainParent != null &&
                   thisChainParent.Size*_maxIncrementalSizeOfBase <= volume.Size &&
                   chainLength >= MinimalChainLengthForCreatingForceBase;
        }

        #endregion

        //that should be decreased in case of large incremental volume images
        //Even maximal possible length of chain of some backup
        private const int MinimalChainLengthForCreatingForceBase = 5;
        //this is minimal possible size create forced base from incrementals
        private const ulong MinimalVolumeSizeForCreatingForceBase = 2147483648UL; //2 GB
    }
}
