using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// The locks of a chain of volume images taken together; the first (newest) image owns it.
    /// Dispose releases every lock once, newest first.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Nothing to finalize")]
    public sealed class VolumeImageChainLock : IVolumeImageLock
    {
        private readonly IVolumeImageInternal _owner;

        private readonly IList<IVolumeImageLock> _locks;

        private int _disposed;

        public VolumeImageChainLock(IVolumeImageInternal owner, IEnumerable<IVolumeImageLock> locks)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

            if (locks == null)
            {
                throw new ArgumentNullException("locks");
            }

            _owner = owner;
            _locks = locks.ToList();
        }

        /// <summary>
        /// Gets the image that owns the chain lock.
        /// </summary>
        public IVolumeImageInternal Owner
        {
            get { return _owner; }
        }

        /// <summary>
        /// Gets the flags of the owner's lock (the other images may be locked for less).
        /// </summary>
        public IVolumeImage LockedImage
        {
            get { return Owner; }
        }

        public VolumeImageLockPurposeFlags LockPurposeFlags
        {
            get { return _locks.Count == 0 ? default(VolumeImageLockPurposeFlags) : _locks[0].LockPurposeFlags; }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            List<Exception> errors = null;
            foreach (var volumeImageLock in _locks)
            {
                // Every lock is released even when one of them fails.
                try
                {
                    volumeImageLock.Dispose();
                }
                catch (Exception e)
                {
                    (errors ?? (errors = new List<Exception>())).Add(e);
                }
            }

            if (errors != null)
            {
                throw errors.Count == 1 ? errors[0] : new AggregateException(errors);
            }
        }
    }
}
