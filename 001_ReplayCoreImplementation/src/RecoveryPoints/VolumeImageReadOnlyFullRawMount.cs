/*
 * Adds index-entry reading to a read-only raw mount of a volume image, by passing the constructor
 * arguments to the base class and forwarding each read to the implementation-dependent full raw
 * mount.
 */
using System;

using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public class VolumeImageReadOnlyFullRawMount : VolumeImageReadOnlyRawMount, IVolumeImageReadOnlyFullRawMount
    {
        #region C'tors

        public VolumeImageReadOnlyFullRawMount(IVolumeImage volumeImage, IImplementationDependentReadOnlyFullRawMount rawMount, IVolumeImageLock volumeImageLock)
            : base(volumeImage, rawMount, volumeImageLock)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The cast succeeds only if RawMount holds an
        /// IImplementationDependentReadOnlyFullRawMount; any other object throws
        /// InvalidCastException.
        /// </summary>
        public void ReadIndexEntry(UInt64 blockOffset, out UInt64 recordId)
        {
            ((IImplementationDependentReadOnlyFullRawMount)RawMount).ReadIndexEntry(blockOffset, out recordId);
        }

        #endregion
    }
}
