namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// Reads the stored records of a volume image through the raw mount of its snapshot, holding the lock of the image
    /// until it is disposed.
    /// </summary>
    public class VolumeImageReadOnlyRawMount : IVolumeImageReadOnlyRawMount
    {
        private readonly IVolumeImage _volumeImage;

        private IImplementationDependentReadOnlyRawMount _rawMount;

        private IVolumeImageLock _volumeImageLock;

        public VolumeImageReadOnlyRawMount(IVolumeImage volumeImage, IImplementationDependentReadOnlyRawMount rawMount, IVolumeImageLock volumeImageLock)
        {
            _volumeImage = volumeImage;
            _rawMount = rawMount;
            _volumeImageLock = volumeImageLock;
        }

        public event EventHandler Dismounted;

        public IVolumeImage VolumeImage
        {
            get { return _volumeImage; }
        }

        public ulong MaxBlockOffset
        {
            get { return RawMount.MaxBlockOffset; }
        }

        public uint KeySize
        {
            get { return RawMount.KeySize; }
        }

        /// <summary>
        /// Gets the raw mount of the snapshot; valid until the mount is disposed.
        /// </summary>
        protected IImplementationDependentReadOnlyRawMount RawMount
        {
            get { return _rawMount; }
        }

        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
        {
            return RawMount.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount);
        }

        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount)
        {
            return RawMount.StartReadKeys(recordsToRead, keys, recordCount);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return RawMount.GetAllocatedBlocks();
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            return RawMount.GetIndexEntries();
        }

        public IList<ulong> GetIndexEntries(ulong offset, uint count)
        {
            return RawMount.GetIndexEntries(offset, count);
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Same pattern as the other mounts")]
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Same pattern as the other mounts")]
        public void Dispose()
        {
            // The lock is released and Dismounted raised even when disposing the raw mount throws.
            try
            {
                if (_rawMount != null)
                {
                    _rawMount.Dispose();
                    _rawMount = null;
                }
            }
            finally
            {
                if (_volumeImageLock != null)
                {
                    _volumeImageLock.Dispose();
                    _volumeImageLock = null;
                }

                var handler = Dismounted;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
