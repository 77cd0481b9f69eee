namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.O3E.Phantom;

    /// <summary>
    /// Extends the read-only mount such that we can read the data and its associated metadata.
    /// </summary>
    /// <remarks>
    /// This class should not contain any non-generic or platform-specific logic.
    /// </remarks>
    public sealed class O3EBasedReadOnlyRawMount : IO3EBasedReadOnlyRawMount
    {
        #region Fields

        /// <summary>
        /// The reader.
        /// </summary>
        private readonly IO3EVolumeSnapshotRawReaderExtended reader;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="O3EBasedReadOnlyRawMount"/> class.
        /// </summary>
        /// <param name="reader">
        /// The volume data reader.
        /// </param>
        public O3EBasedReadOnlyRawMount(IO3EVolumeSnapshotRawReaderExtended reader)
        {
            // The mount takes ownership of the reader, and Dispose below disposes it.
            this.reader = reader;
        }

        #endregion

        /// <summary>
        /// The max block offset.
        /// </summary>
        public ulong MaxBlockOffset => this.reader.GetMaxBlockOffset();

        /// <summary>
        /// The key size.
        /// </summary>
        public uint KeySize => this.reader.KeySize;

        #region Public Methods and Operators

        /// <summary>
        /// Starts a read raw records operation from the C++ object and returns a task that will complete when the read operation has
        /// completed.
        /// </summary>
        /// <param name="dataBuffer">
        /// The data buffer.
        /// </param>
        /// <param name="recordIds">
        /// The record ids.
        /// </param>
        /// <param name="metadataBuffer">
        /// The metadata buffer.
        /// </param>
        /// <param name="recordCount">
        /// The record count.
        /// </param>
        /// <returns>
        /// The record payload buffer.
        /// </returns>
        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
        {
            // Returns the reader's own task without wrapping it. All three buffers stay in use
            // until the task completes, and failures are reported through it. The uint result
            // comes from the reader unchanged.
            return this.reader.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount);
        }

        /// <summary>
        /// The start read keys.
        /// </summary>
        /// <param name="recordsToRead">
        /// The records to read.
        /// </param>
        /// <param name="keys">
        /// The keys.
        /// </param>
        /// <param name="recordCount">
        /// The record count.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount)
        {
            // Returns the reader's task as is. recordsToRead and keys have to stay valid until it
            // completes.
            return this.reader.StartReadKeys(recordsToRead, keys, recordCount);
        }

        /// <summary>
        /// The get allocated blocks.
        /// </summary>
        /// <returns>
        /// The get allocated blocks.
        /// </returns>
        public IBitmap GetAllocatedBlocks()
        {
            // Fetched from the reader on every call; this class caches nothing.
            return this.reader.GetAllocatedBlocks();
        }

        /// <summary>
        /// Gets the index entries.
        /// </summary>
        /// <returns>An enumerable of the block offsets and record ids</returns>
        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            // Returned without copying or buffering, so enumerating the result still goes through
            // the reader.
            return this.reader.GetIndexEntries();
        }

        /// <summary>
        /// Gets the index entries.
        /// </summary>
        /// <param name="offset">
        /// The index file starting offset.
        /// </param>
        /// <param name="count">
        /// The number of entries to read.
        /// </param>
        /// <returns>
        /// An enumerable of the block offsets and record ids.
        /// </returns>
        public IList<ulong> GetIndexEntries(ulong offset, uint count)
        {
            // Reads count entries starting at offset, and the list comes straight from the reader.
            return this.reader.GetIndexEntries(offset, count);
        }

        #endregion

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
            // context is passed by reference, so a context the reader creates or replaces reaches
            // the caller through this method and through the extended raw mount that calls it.
            this.reader.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, ref context);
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
            // Forwards like the overload above, with the allocation bitmap passed through. This
            // class adds no checks on any argument.
            this.reader.ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, allocationBitmap, ref context);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            // Disposes the reader, so tasks from StartReadRawRecords or StartReadKeys have to
            // complete before this is called.
            this.reader.Dispose();
        }
    }
}
