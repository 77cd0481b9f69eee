/*
 * Adds O3E record reads to a read-only raw volume image mount by passing them to the O3E-based raw
 * mount that the constructor receives. Both overloads pass their buffers, offsets map, record
 * count and context through unchanged.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    public class VolumeImageReadOnlyRawMountO3EExtended : VolumeImageReadOnlyRawMount, IVolumeImageReadOnlyRawMountO3EExtended
    {
        public VolumeImageReadOnlyRawMountO3EExtended(IVolumeImage volumeImage, IO3EBasedReadOnlyRawMount rawMount, IVolumeImageLock volumeImageLock)
            : base(volumeImage, rawMount, volumeImageLock)
        {
        }

        /// <summary>
        /// Hides the base property with an O3E-typed view of the same mount. The constructor takes
        /// an IO3EBasedReadOnlyRawMount, so the cast matches what was passed in.
        /// </summary>
        protected new IO3EBasedReadOnlyRawMount RawMount
        {
            get
            {
                return (IO3EBasedReadOnlyRawMount)base.RawMount;
            }
        }

        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, ref IReadRecordsDataAndMetadataContext context)
        {
            // The context is passed by ref, so any context the mount assigns goes back to the
            // caller for use in the next read.
            RawMount.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, ref context);
        }
        
        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, IBitmap allocationBitmap, ref IReadRecordsDataAndMetadataContext context)
        {
            // This overload also passes the caller's allocation bitmap to the mount, and otherwise
            // matches the one above.
            RawMount.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, allocationBitmap, ref context);
        }
    }
}
