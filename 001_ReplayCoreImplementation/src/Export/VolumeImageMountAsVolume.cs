/*
 * Lets a read-only volume image mount be used as an ISourceVolume. ChunkIop and StartRead are
 * forwarded to the mount unchanged, and the recovery point metadata given at construction is
 * exposed as Metadata. Dispose leaves the mount open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VolumesAndDisksWorker;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// A mounted volume image read as the source volume of an export; the mount stays its opener's to close.
    /// </summary>
    public sealed class VolumeImageMountAsVolume : ISourceVolume
    {
        private readonly IVolumeImageReadOnlyMount _mount;

        public VolumeImageMountAsVolume(IRecoveryPointVolumeMetadata metadata, IVolumeImageReadOnlyMount mount)
        {
            // Only the mount is required. The metadata may be null and is stored as given.
            if (mount == null)
            {
                throw new ArgumentNullException(nameof(mount));
            }

            Metadata = metadata;
            _mount = mount;
        }

        public IVolumeMetadata Metadata { get; private set; }

        public IEnumerable<Tuple<ulong, uint>> ChunkIop(ulong byteOffset, uint byteLength)
        {
            return _mount.ChunkIop(byteOffset, byteLength);
        }

        public Task StartRead(IBuffer<byte> dataBuffer, ulong byteOffset, uint byteLength)
        {
            return _mount.StartRead(dataBuffer, byteOffset, byteLength);
        }

        /// <summary>
        /// Disposing the wrapper, even more than once, has no effect on the mount.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
