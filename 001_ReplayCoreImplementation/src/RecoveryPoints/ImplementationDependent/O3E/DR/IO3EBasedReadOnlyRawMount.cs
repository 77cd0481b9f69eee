/*
 * Extends the generic read-only raw mount with bulk reads of O3E records. One call fills
 * caller-supplied buffers with record bytes, per-record metadata, ulong block offsets and dedupe
 * keys. It also fills a dictionary that maps each ulong block key to a pair of uint values. The
 * two overloads differ only by an extra IBitmap argument. Because the context is passed by ref,
 * the implementation can create or replace it and return it to the caller for the next call.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

#endregion

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.DR
{
    public interface IO3EBasedReadOnlyRawMount :
        IImplementationDependentReadOnlyRawMount
    {
        /// <summary>
        /// The suppression MessageId "6#" is the zero-based index of the ref context, which is the
        /// seventh parameter here.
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
        /// This overload adds allocationBitmap ahead of the context, so the ref parameter moves to
        /// index 7 and the suppression MessageId shifts to match.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "7#", Justification = "Why not?")]
        void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            IBitmap allocationBitmap,
            ref IReadRecordsDataAndMetadataContext context);
    }
}
