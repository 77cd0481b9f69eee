// ReSharper disable CheckNamespace

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// Pairs an implementation-dependent read-only mount with the lock on its volume image. Reads
    /// and block queries are forwarded to the mount, while Dispose releases both and then raises
    /// Dismounted.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Trust me, I know what I'm doing")]
    public class VolumeImageReadOnlyMount : IVolumeImageReadOnlyMount
    {
        private readonly IVolumeImage _volumeImage;

        /// <summary>
        /// Set to null by Dispose. The forwarding members expect it still set, so they are meant
        /// for use before disposal.
        /// </summary>
        private IImplementationDependentReadOnlyMount _readOnlyMount;

        /// <summary>
        /// Held for the mount's whole lifetime and released only in Dispose.
        /// </summary>
        private IVolumeImageLock _volumeImageLock;

        public VolumeImageReadOnlyMount(IVolumeImage volumeImage, IImplementationDependentReadOnlyMount readOnlyMount, IVolumeImageLock volumeImageLock)
        {
            _volumeImage = volumeImage;
            _readOnlyMount = readOnlyMount;
            _volumeImageLock = volumeImageLock;
        }

        public IVolumeImage VolumeImage
        {
            get { return _volumeImage; }
        }

        public event EventHandler Dismounted;

        public ulong MaxBlockOffset
        {
            get { return _readOnlyMount.MaxBlockOffset; }
        }

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return _readOnlyMount.ChunkIop(byteOffset, byteLength);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _readOnlyMount.GetAllocatedBlocks();
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Trust me, I know what I'm doing")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Trust me, I know what I'm doing")]
        public void Dispose()
        {
            // The lock is released in finally, so it is freed and Dismounted still fires even if
            // disposing the mount throws. Both fields are nulled, so a second Dispose releases
            // nothing but raises Dismounted again.
            try
            {
                if (_readOnlyMount != null)
                {
                    _readOnlyMount.Dispose();
                    _readOnlyMount = null;
                }
            }
            finally
            {
                if (_volumeImageLock != null)
                {
                    _volumeImageLock.Dispose();
                    _volumeImageLock = null;
                }

                if (Dismounted != null)
                {
                    Dismounted(this, new EventArgs());
                }
            }
        }

        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return _readOnlyMount.StartRead(dataBuffer, byteOffset, byteLength);
        }
    }
}
