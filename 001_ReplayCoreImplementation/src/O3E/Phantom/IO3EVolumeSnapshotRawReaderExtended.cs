/*
 * Adds synchronous reads to the Phantom raw reader. They fill caller-supplied data, metadata,
 * block offset and dedupe key buffers for recordsCount records, plus a dictionary from ulong to a
 * pair of uints, and thread a context object between calls.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public partial interface IO3EVolumeSnapshotRawReaderExtended : IO3EVolumeSnapshotRawReader
    {
        /// <summary>
        /// The context is passed by ref, so the implementation may assign a new one that the caller
        /// then holds; MessageId 6# names it as the seventh parameter.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "6#", Justification = "Why not?")]
        void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, System.Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            ref IReadRecordsDataAndMetadataContext context);

        /// <summary>
        /// Same read, also taking an allocation bitmap, which pushes the ref context to index 7, as
        /// the suppression records.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "7#", Justification = "Why not?")]
        void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets, 
            IBuffer<O3EDedupeKey> dedupeKeys, 
            IDictionary<ulong, System.Tuple<uint, uint>> blocksBufferOffsets, 
            uint recordsCount, 
            IBitmap allocationBitmap,
            ref IReadRecordsDataAndMetadataContext context);
    }
}
