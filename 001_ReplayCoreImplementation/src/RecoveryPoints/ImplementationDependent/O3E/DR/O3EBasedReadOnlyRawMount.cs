using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.DR
{
    /// <summary>
    /// Class that encapsulates reading records from a O3E mounted recovery point that is not the last one in history
    /// All calls a directed to an <see cref="IO3EVolumeSnapshotRawReaderExtended"/> reader
    /// </summary>
    public sealed class O3EBasedReadOnlyRawMount : IO3EBasedReadOnlyRawMount
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reader"></param>
        public O3EBasedReadOnlyRawMount(IO3EVolumeSnapshotRawReaderExtended reader)
        {
            // The reader is stored without a null check, so a null reader fails only on first use,
            // with a NullReferenceException from whichever member is called first.
            _reader = reader;
        }

        /// <summary>
        /// Get the max block offset
        /// </summary>
        /// <returns>Returns the max block offset</returns>
        public ulong MaxBlockOffset => _reader.GetMaxBlockOffset();

        /// <summary>
        /// Get the key size 
        /// </summary>
        /// <returns>returns the key size</returns>
        public uint KeySize => _reader.KeySize;

        /// <summary>
        /// Start reading raw records based on the given record ids
        /// </summary>
        /// <param name="dataBuffer">output buffer into which data will be read. Buffer size is max 4MB</param>
        /// <param name="recordIds">list of record ids that needs to be read</param>
        /// <param name="metadataBuffer">output buffer into which metadata will be read</param>
        /// <param name="recordCount">record count</param>
        /// <returns>count of entries returned. recordCount&lt;entriesRead</returns>
        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount) => _reader.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount);

        /// <summary>
        /// Start reading raw keys given a list of record ids
        /// </summary>
        /// <param name="recordsToRead">list of record ids that needs to be read</param>
        /// <param name="keys">output buffer into which keys will be read. Buffer size calc = recordCount * keySize </param>
        /// <param name="recordCount">record count</param>
        /// <returns><see cref="O3EReadOnlyRawMount.StartReadKeys"/></returns>
        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount) => _reader.StartReadKeys(recordsToRead, keys, recordCount);

        /// <summary>
        /// Get a bitmap of allocated blocks
        /// </summary>
        /// <returns>A bitmap with allocated blocks</returns>
        public IBitmap GetAllocatedBlocks() => _reader.GetAllocatedBlocks();

        /// <summary>
        /// Get index entries
        /// </summary>
        /// <returns>Returns an enumerable of a tuple of off set and record id</returns>
        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries() => _reader.GetIndexEntries();

        /// <exception cref="NotSupportedException">It is not supported by this mount</exception>
        public IList<ulong> GetIndexEntries(ulong offset, uint count) => throw new NotSupportedException();

        /// <exception cref="NotSupportedException">It is not supported by this mount</exception>
        public void ReadIndexEntry(ulong blockOffset, out ulong recordId) => throw new NotSupportedException();

        /// <summary>
        /// Read records data and metadata
        /// </summary>
        /// <param name="data">output buffer to read data into</param>
        /// <param name="metadata">output buffer to read metadata into</param>
        /// <param name="blockOffsets">block offsets. index to retrieve data and metadata in the recordsId array</param>
        /// <param name="dedupeKeys">output buffer to read keys into</param>
        /// <param name="blocksBufferOffsets">key - block offset; value - offset in data and metadata buffers for corresponding record id</param>
        /// <param name="recordsCount">count of records to read</param>
        /// <param name="context">context</param>
        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys,
                                               IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, ref IReadRecordsDataAndMetadataContext context) => _reader.ReadRecordsDataAndMetadata(
            data,

            metadata,

            blockOffsets,

            dedupeKeys,

            blocksBufferOffsets,

            recordsCount,

            ref context);

        /// <summary>
        /// Read records data and metadata
        /// </summary>
        /// <param name="data">output buffer to read data into</param>
        /// <param name="metadata">output buffer to read metadata into</param>
        /// <param name="blockOffsets">block offsets. index to retrieve data and metadata in the recordsId array</param>
        /// <param name="dedupeKeys">output buffer to read keys into</param>
        /// <param name="blocksBufferOffsets">key - block offset; value - offset in data and metadata buffers for corresponding record id</param>
        /// <param name="recordsCount">count of records to read</param>
        /// <param name="allocationBitmap">allocation bitmap </param>
        /// <param name="context">context</param>
        public void ReadRecordsDataAndMetadata(IBuffer<byte> data, IBuffer<O3ERecordMetadata> metadata, IBuffer<ulong> blockOffsets, IBuffer<O3EDedupeKey> dedupeKeys,
                                               IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets, uint recordsCount, IBitmap allocationBitmap, ref IReadRecordsDataAndMetadataContext context) => _reader.ReadRecordsDataAndMetadata(
            data,

            metadata,

            blockOffsets,

            dedupeKeys,

            blocksBufferOffsets,

            recordsCount,

            allocationBitmap,

            ref context);

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Disposal is passed straight to the reader with no flag of its own, so calling
            // Dispose twice disposes the reader twice and later calls reach a disposed reader.
            _reader.Dispose();
        }

        /// <summary>
        /// This class owns the reader: every member forwards to it and Dispose disposes it, so
        /// callers must not dispose the reader separately or use this mount after disposing it.
        /// </summary>
        private readonly IO3EVolumeSnapshotRawReaderExtended _reader;
    }
}
