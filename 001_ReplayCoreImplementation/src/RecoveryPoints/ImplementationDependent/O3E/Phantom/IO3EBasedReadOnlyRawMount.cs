/*
 * Declares an O3E raw mount that reads a batch of records in one call. The call fills parallel
 * buffers with record data, per-record metadata, block offsets and dedupe keys, plus a dictionary
 * keyed by block offset. The context is passed by ref, so the implementation can create or replace
 * it and the caller receives the updated instance for later use. A second overload also takes an
 * allocation bitmap.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    public interface IO3EBasedReadOnlyRawMount : IImplementationDependentReadOnlyRawMount
    {
        /// <summary>
        /// recordsCount sets the batch size. blocksBufferOffsets maps each ulong block offset to a
        /// pair of uint values, and the ref context is the seventh parameter, index 6.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "6#", Justification = "Why not?")]
        void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            ref IReadRecordsDataAndMetadataContext context);

        /// <summary>
        /// Same read with allocationBitmap as an extra input. The ref context moves to the eighth
        /// parameter, which is why this suppression names MessageId 7#.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "7#", Justification = "Why not?")]
        void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            Replay.Common.Containers.Contracts.Collections.IBitmap allocationBitmap,
            ref IReadRecordsDataAndMetadataContext context);
    }
}
