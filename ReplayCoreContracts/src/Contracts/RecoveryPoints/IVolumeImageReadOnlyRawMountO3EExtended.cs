namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// A read-only raw mount of an O3E volume image, which also reads whole records: their data,
    /// record metadata, block offsets and dedupe keys.
    /// </summary>
    public interface IVolumeImageReadOnlyRawMountO3EExtended : IVolumeImageReadOnlyRawMount
    {
        /// <summary>
        /// Reads the next <paramref name="recordsCount"/> records. The context is created by the mount on
        /// the first call and must be passed back on the following ones.
        /// </summary>
        void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, ref IReadRecordsDataAndMetadataContext context);

        /// <summary>
        /// Reads the next <paramref name="recordsCount"/> records among the blocks set in
        /// <paramref name="allocationBitmap"/>.
        /// </summary>
        void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys, IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, IBitmap allocationBitmap, ref IReadRecordsDataAndMetadataContext context);
    }
}
