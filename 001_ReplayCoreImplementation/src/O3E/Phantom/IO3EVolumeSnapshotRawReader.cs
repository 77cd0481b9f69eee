using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Phantom raw reader with the same contract as the non-Phantom one.
    /// Disposable, so the owner must dispose it once reading finishes.
    /// </summary>
    public interface IO3EVolumeSnapshotRawReader : IDisposable
    {
        uint KeySize { get; }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
        ulong GetMaxBlockOffset();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
        IBitmap GetAllocatedBlocks();

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
        IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

        /// <summary>
        /// Reads up to recordCount raw records asynchronously; the result is a uint count.
        /// recordCount limits how many entries of each buffer the read uses. The awaited uint is a
        /// count that the read reports back.
        /// </summary>
        Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount);
        Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount);
    }
}
