using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// A lock of one volume image: taken on construction (AddLock), released once on Dispose
    /// (RemoveLock with the same flags).
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Nothing to finalize")]
    public sealed class VolumeImageLock : IVolumeImageLock
    {
        private readonly IVolumeImageInternal _volumeImage;

        private readonly VolumeImageLockPurposeFlags _lockPurposeFlags;

        /// <summary>
        /// Zero until the first Dispose, one after.
        /// </summary>
        private int _disposed;

        public VolumeImageLock(IVolumeImageInternal volumeImage, VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            if (volumeImage == null)
            {
                throw new ArgumentNullException("volumeImage");
            }

            _volumeImage = volumeImage;
            _lockPurposeFlags = lockPurposeFlags;
            // Taken last, so a null image throws before any lock is added. If AddLock throws, no
            // lock object exists to release.
            _volumeImage.AddLock(lockPurposeFlags);
        }

        public IVolumeImage LockedImage
        {
            get { return _volumeImage; }
        }

        public VolumeImageLockPurposeFlags LockPurposeFlags
        {
            get { return _lockPurposeFlags; }
        }

        public void Dispose()
        {
            // Exchange makes repeated or concurrent Dispose calls remove the lock exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _volumeImage.RemoveLock(_lockPurposeFlags);
            }
        }
    }
}
