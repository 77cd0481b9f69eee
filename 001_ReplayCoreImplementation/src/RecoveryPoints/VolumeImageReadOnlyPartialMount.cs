using System;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// Read-only mount of a volume image (the end of an epoch range) for a delta rollback or roll
    /// forward: it reads like a full mount and tells which blocks the range changed, so that only
    /// those need sending. The lock covers every image of the range.
    /// </summary>
    public class VolumeImageReadOnlyPartialMount : VolumeImageReadOnlyMount, IVolumeImageReadOnlyPartialMount
    {
        private readonly IVolumeImage _startEpochVolumeImage;

        private readonly IVolumeImage _endEpochVolumeImage;

        private readonly IVolumeImage _currentEpochVolumeImage;

        public VolumeImageReadOnlyPartialMount(IVolumeImage startEpochVolumeImage,
            IVolumeImage endEpochVolumeImage,
            IVolumeImage currentEpochVolumeImage,
            IImplementationDependentReadOnlyMount readOnlyMount,
            IVolumeImageLock volumeImageLock)
            : base(endEpochVolumeImage, readOnlyMount, volumeImageLock)
        {
            _startEpochVolumeImage = startEpochVolumeImage;
            _endEpochVolumeImage = endEpochVolumeImage;
            _currentEpochVolumeImage = currentEpochVolumeImage;
        }

        public IVolumeImage StartEpochVolumeImage
        {
            get { return _startEpochVolumeImage; }
        }

        public IVolumeImage CurrentEpochVolumeImage
        {
            get { return _currentEpochVolumeImage; }
        }

        /// <summary>
        /// Gets the blocks in which the mounted image differs from the volume as it was at the
        /// current epoch: those changed since the start epoch in the mounted image's chain, and
        /// those changed since then up to the current epoch when that lies on another branch or
        /// beyond the mounted image.
        /// </summary>
        public IBitmap GetChangedBlocks()
        {
            var changedBlocks = _endEpochVolumeImage.GetChangedBlocksSince(_startEpochVolumeImage, false);

            if (_currentEpochVolumeImage != null
                && !ReferenceEquals(_currentEpochVolumeImage, _endEpochVolumeImage)
                && !ReferenceEquals(_currentEpochVolumeImage, _startEpochVolumeImage)
                && _currentEpochVolumeImage.IsAncestor(_startEpochVolumeImage)
                && !_endEpochVolumeImage.IsAncestor(_currentEpochVolumeImage))
            {
                changedBlocks.Merge(_currentEpochVolumeImage.GetChangedBlocksSince(_startEpochVolumeImage, false));
            }

            return changedBlocks;
        }
    }
}
