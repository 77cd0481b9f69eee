namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.DR
{
    using System;
    using System.Collections.Generic;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.O3E.Contracts.DvmCompatibility;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// The volume image read only raw mount o3 e extended.
    /// </summary>
    public class VolumeImageReadOnlyRawMountO3EExtended : VolumeImageReadOnlyRawMount,
        IVolumeImageReadOnlyRawMountO3EExtended,
        IVolumeImageReadOnlyRawMount
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VolumeImageReadOnlyRawMountO3EExtended"/> class.
        /// </summary>
        /// <param name="volumeImage">
        /// The volume image.
        /// </param>
        /// <param name="rawMount">
        /// The raw mount adapter.
        /// </param>
        /// <param name="volumeImageLock">
        /// The volume image lock.
        /// </param>
        public VolumeImageReadOnlyRawMountO3EExtended(IVolumeImage volumeImage, IO3EBasedReadOnlyRawMount rawMount, IVolumeImageLock volumeImageLock)
            : base(volumeImage, rawMount, volumeImageLock)
        {
        }

        /// <summary>
        /// Gets the read-only mount that sits atop the snapshot reader.
        /// </summary>
        protected new IO3EBasedReadOnlyRawMount RawMount => (IO3EBasedReadOnlyRawMount)base.RawMount;

        /// <summary>
        /// The read records data and metadata.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="metadata">
        /// The metadata.
        /// </param>
        /// <param name="blockOffsets">
        /// The block offsets.
        /// </param>
        /// <param name="dedupeKeys">
        /// The dedupe keys.
        /// </param>
        /// <param name="blocksBufferOffsets">
        /// The blocks buffer offsets.
        /// </param>
        /// <param name="recordsCount">
        /// The records count.
        /// </param>
        /// <param name="context">The context for the operation.</param>
        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, ref IReadRecordsDataAndMetadataContext context)
        {
            // Goes through the RawMount property, which casts the base mount to
            // IO3EBasedReadOnlyRawMount. The constructor accepts only that type, so the cast holds
            // as long as the base returns the mount it was given. The context is passed by
            // reference, so a context the raw mount creates or replaces on this call reaches the
            // caller.
            this.RawMount.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, ref context);
        }

        /// <summary>
        /// The read records data and metadata.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <param name="metadata">
        /// The metadata.
        /// </param>
        /// <param name="blockOffsets">
        /// The block offsets.
        /// </param>
        /// <param name="dedupeKeys">
        /// The dedupe keys.
        /// </param>
        /// <param name="blocksBufferOffsets">
        /// The blocks buffer offsets.
        /// </param>
        /// <param name="recordsCount">
        /// The records count.
        /// </param>
        /// <param name="allocationBitmap">
        /// The allocation bitmap.
        /// </param>
        /// <param name="context">The context for the operation.</param>
        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, IBitmap allocationBitmap, ref IReadRecordsDataAndMetadataContext context)
        {
            // Forwards like the overload without a bitmap. allocationBitmap is passed through
            // untouched, and the raw mount decides how it limits the records read and how it
            // treats null.
            this.RawMount.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, allocationBitmap, ref context);
        }
    }
}
