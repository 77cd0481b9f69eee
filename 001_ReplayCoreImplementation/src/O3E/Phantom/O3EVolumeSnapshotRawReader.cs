/*
 * Reads a volume snapshot's stored blocks back as records with metadata and dedupe keys.
 * GetIndexEntries walks the allocated-block bitmap in chunks and reads those blocks from the
 * snapshot file. It turns them into records through a data helper (encrypted) or a
 * compression-only pipeline (plain), then yields block-to-record-id pairs while filling an LRU
 * cache of record data and a record-id-to-block map. StartReadRawRecords and StartReadKeys serve
 * record ids from that cache, re-reading a single block through the map when an entry was evicted,
 * so a record must have been yielded by an enumeration before it can be read.
 * ReadRecordsDataAndMetadata is a separate batch path: it resumes from a caller-held context over
 * the allocated extents, splits the next batch across parallel tasks and packs their output into
 * the caller's buffers.
 */
namespace Replay.Core.Implementation.O3E.Phantom
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
    using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.Common.O3E.Phantom.Implementation;
    using Replay.Common.O3E.Phantom.Implementation.Internal;
    using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
    using Replay.Core.Contracts.DedupeVolumeManager;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.RecoveryPoints;

    internal sealed class O3EVolumeSnapshotRawReader : IO3EVolumeSnapshotRawReaderExtended
    {
        /// <summary>
        /// Byte-addressed reader over the snapshot's data; block n starts at n times the block
        /// size, which is O3EConstants.BlockSize when the snapshot is encrypted and 8192 otherwise.
        /// Disposed by Dispose.
        /// </summary>
        private readonly IO3EDataFileReader _snapshotFileReader;
        /// <summary>
        /// Used by GetIndexEntries and ReadBlockExplicitly to turn plain blocks into records;
        /// ReadRecordsDataAndMetadata uses the DVM-style pipeline instead.
        /// </summary>
        private readonly IO3ERecordProcessingPipeline _compressionOnlyPipeline;
        private readonly IO3ERecordProcessingPipeline _compressionOnlyPipelineDvmStyle;
        private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
        /// <summary>
        /// Taken once in the constructor from the snapshot's own bitmap; GetIndexEntries and the
        /// shorter ReadRecordsDataAndMetadata overload read only the blocks set in it.
        /// </summary>
        private readonly IBitmap _allocatedBlocks;
        /// <summary>
        /// Record id to decoded record, filled only by ProcessRecordsData; entries can be evicted,
        /// so readers fall back to ReadBlockExplicitly, whose results are not put back here.
        /// </summary>
        private readonly LruDictionary<ulong, DataCacheEntry> _dataCache;
        /// <summary>
        /// Record id to block number, filled by ProcessRecordsData; it is never trimmed, unlike the
        /// cache, and is what lets an evicted record be read again from its block.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, ulong> _recordsBlocksMap;
        /// <summary>
        /// Read once at construction; it picks both the stored block size and which conversion path
        /// every read uses.
        /// </summary>
        private readonly bool _encrypted;

        public O3EVolumeSnapshotRawReader(IO3EDataFileReader snapshotFileReader, IO3ERecordProcessingPipeline compressionOnlyPipeline, IO3ERecordProcessingPipeline compressionOnlyPipelineDvmStyle, IO3EVolumeSnapshotInternal volumeSnapshot, int dataCacheCapacity)
        {
            _snapshotFileReader = snapshotFileReader;
            _compressionOnlyPipeline = compressionOnlyPipeline;
            _compressionOnlyPipelineDvmStyle = compressionOnlyPipelineDvmStyle;
            _volumeSnapshot = volumeSnapshot;
            _encrypted = _volumeSnapshot.Specification.IsEncrypted;
            _allocatedBlocks = GetAllocatedBlocks();
            _dataCache = new LruDictionary<ulong, DataCacheEntry>((uint)dataCacheCapacity);
            _recordsBlocksMap = new ConcurrentDictionary<ulong, ulong>();
        }

        public uint KeySize
        {
            get { return 48; }    // It should be in sync with O3E's replicated DM (DR) protocol
        }

        #region IO3EVolumeSnapshotRawReaderExtended Members

        public ulong GetMaxBlockOffset()
        {
            return _volumeSnapshot.GetIndividualMaxBlockOffset();
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _volumeSnapshot.GetIndividualBitmap();
        }

        [SuppressMessage(
            "Microsoft.Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Yes, they should")]
        /// <summary>
        /// The record ids of count blocks from the block offset on; a block the snapshot doesn't hold gets
        /// <see cref="ulong.MaxValue"/>. Blocks not yet seen by <see cref="GetIndexEntries()"/> are read from it.
        /// </summary>
        public IList<ulong> GetIndexEntries(ulong offset, uint count)
        {
            // Reverse of _recordsBlocksMap, built once per call from what earlier enumerations
            // have recorded; if several record ids map to the same block, the one enumerated last
            // is kept.
            var recordIdsByBlock = new Dictionary<ulong, ulong>();
            foreach (var entry in _recordsBlocksMap)
            {
                recordIdsByBlock[entry.Value] = entry.Key;
            }
            var result = new List<ulong>((int)count);
            // Example: offset 10 and count 3 produce entries for blocks 10, 11 and 12, in that
            // order.
            for (ulong block = offset; block < offset + count; block++)
            {
                ulong recordId;
                // An allocated block not yet mapped starts a fresh full enumeration from the first
                // extent until the block is yielded. FirstOrDefault disposes the enumerator there,
                // which runs its finally, and the records processed on the way land in the cache
                // and map. recordIdsByBlock is not rebuilt within this call.
                if (!recordIdsByBlock.TryGetValue(block, out recordId) && _allocatedBlocks.GetAt(block))
                {
                    var found = GetIndexEntries().FirstOrDefault(x => x.Item1 == block);
                    recordId = found != null ? found.Item2 : ulong.MaxValue;
                }
                else if (!recordIdsByBlock.ContainsKey(block))
                {
                    recordId = ulong.MaxValue;
                }
                result.Add(recordId);
            }
            return result;
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            // Encrypted blocks are stored in O3EConstants.BlockSize units, plain ones in 8192-byte
            // units; decoded records are laid out in 8192-byte slots either way.
            uint blockSize = (uint)(_encrypted ? O3EConstants.BlockSize : 8192);
            uint readBufferSize = _volumeSnapshot.VolumeSnapshotRegistry.LowLevelConfiguration.ReadBufferSize;
            // Staging capacity in whole blocks; for example a 1 MiB read buffer with 8192-byte
            // blocks gives 128 blocks, and any part of ReadBufferSize smaller than one block is
            // dropped.
            uint desiredExtentSize = readBufferSize / blockSize;

            var unprocessedDataBuffer = new byte[desiredExtentSize * blockSize];
            var blockOffsetsBuffer = new ulong[desiredExtentSize];
            // Slot k of blockOffsetsBuffer and recordsMetadataBuffer describes the block staged at
            // byte k times blockSize of unprocessedDataBuffer.
            var recordsMetadataBuffer = new O3ERecordMetadata[desiredExtentSize];

            uint offsetInUnprocessedDataBuffer = 0;
            int freeSpaceInUnprocessedDataBuffer = unprocessedDataBuffer.Length;

            // Pinned for the whole lazy enumeration because ProcessRecordsData gets its address as
            // a raw pointer; freed in finally, which runs when the caller finishes or disposes the
            // enumerator.
            GCHandle recordsMetadataBufferPin = GCHandle.Alloc(recordsMetadataBuffer, GCHandleType.Pinned);

            try
            {
                using (IBuffer unprocessedDataBufferPin = unprocessedDataBuffer.Pin())
                {
                    // Extents are read in bitmap order into the staging buffer, which is processed
                    // whenever it is full and once more at the end. Example with 128 slots: a
                    // 100-block extent fills slots 0 to 99; a following 50-block extent reads 28
                    // blocks, the full buffer is processed and yielded, and the last 22 blocks
                    // start a new batch.
                    foreach (var extent in _allocatedBlocks.EnumerateExtents(desiredExtentSize))
                    {
                        ulong byteOffset = extent.Index * blockSize;
                        ulong byteLength = extent.Length * blockSize;
                        ulong currentByteOffset = byteOffset;

                        while (byteLength != 0)
                        {
                            // Reads the rest of the extent, or as much as still fits in the
                            // staging buffer.
                            ulong toReadThisTime = byteLength < (ulong)freeSpaceInUnprocessedDataBuffer
                                                ? byteLength
                                                : (ulong)freeSpaceInUnprocessedDataBuffer;

                            if (toReadThisTime == 0) // Here we know that records' Data were read in full, so we can process them
                            {
                                Debug.Assert(offsetInUnprocessedDataBuffer % blockSize == 0, "Sanity check");

                                foreach (var entry in ProcessRecordsData(
                                    unprocessedDataBufferPin.Ptr,
                                    recordsMetadataBuffer,
                                    blockOffsetsBuffer,
                                    recordsMetadataBufferPin.AddrOfPinnedObject(),
                                    offsetInUnprocessedDataBuffer / blockSize))
                                {
                                    // Yielding suspends the iterator with the buffer still full;
                                    // nothing more is read until the caller asks for the next
                                    // entry.
                                    yield return entry;
                                }

                                // byteLength is unchanged in this branch, so the next pass of the
                                // while loop continues the same extent into the emptied buffer.
                                offsetInUnprocessedDataBuffer = 0;
                                freeSpaceInUnprocessedDataBuffer = unprocessedDataBuffer.Length;
                            }
                            else
                            {
                                IntPtr ptr = IntPtr.Add(unprocessedDataBufferPin.Ptr, (int)offsetInUnprocessedDataBuffer);
                                // A view starting at the current fill position, so the read lands
                                // right after the blocks already staged.
                                IBuffer readBuffer = ptr.ToNonOwningBuffer(freeSpaceInUnprocessedDataBuffer);

                                _snapshotFileReader.Read(readBuffer, currentByteOffset, toReadThisTime);

                                uint currentOffsetInBlockOffsetsBuffer = offsetInUnprocessedDataBuffer / blockSize;
                                ulong blocksToReadThisTime = toReadThisTime / blockSize;

                                Debug.Assert(offsetInUnprocessedDataBuffer % blockSize == 0, "Sanity check");
                                Debug.Assert(toReadThisTime % blockSize == 0, "Sanity check");
                                Debug.Assert(currentByteOffset % blockSize == 0, "Sanity check");

                                for (uint i = 0; i < blocksToReadThisTime; i++)
                                {
                                    // Records the absolute block number of each staged block; for
                                    // example, a read of 2 blocks of 8192 bytes at byte 16384
                                    // stores 2 and 3.
                                    blockOffsetsBuffer[currentOffsetInBlockOffsetsBuffer + i] = (currentByteOffset / blockSize) + i;
                                }

                                byteLength -= toReadThisTime;
                                currentByteOffset += toReadThisTime;
                                offsetInUnprocessedDataBuffer += (uint)toReadThisTime;
                                freeSpaceInUnprocessedDataBuffer -= (int)toReadThisTime;
                            }
                        }
                    }

                    // Processes the last batch, including one the final extent filled exactly,
                    // since the full-buffer branch only runs when more data is still waiting.
                    if (offsetInUnprocessedDataBuffer != 0)
                    {
                        Debug.Assert(offsetInUnprocessedDataBuffer % blockSize == 0, "Sanity check");

                        foreach (var entry in ProcessRecordsData(
                            unprocessedDataBufferPin.Ptr,
                            recordsMetadataBuffer,
                            blockOffsetsBuffer,
                            recordsMetadataBufferPin.AddrOfPinnedObject(),
                            offsetInUnprocessedDataBuffer / blockSize))
                        {
                            yield return entry;
                        }
                    }
                }
            }
            finally
            {
                recordsMetadataBufferPin.Free();
            }
        }

        public unsafe Task<uint> StartReadRawRecords(
            IBuffer<byte> dataBuffer,
            IBuffer<ulong> recordIds,
            IBuffer<RecordMetadata> metadataBuffer,
            uint recordCount)
        {
            // LongRunning hints the scheduler to give the task its own thread; the records are
            // copied one after another on it.
            return Task<uint>.Factory.StartNew(
                () =>
                {
                    using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendCustomMessage("Read '{0}' raw records", recordCount))
                    {
                        // Metadata goes into metadataBuffer as a packed RecordMetadata array, slot
                        // i for record i, while record data is packed back to back. Example: sizes
                        // 3000, 8192 and 500 land at offsets 0, 3000 and 11192, and the task
                        // returns 11692.
                        int metadataBufferOffsetMultiplier = Marshal.SizeOf(typeof(RecordMetadata));
                        uint dataBufferOffset = 0;

                        using (var dataHandle = dataBuffer.Pin(false))
                        using (var metadataHandle = metadataBuffer.Pin(false))
                        {
                            for (int i = 0; i < recordCount; i++)
                            {
                                ulong recordId = recordIds.Block[i];

                                DataCacheEntry cachedEntry;

                                if (!_dataCache.TryGetValue(recordId, out cachedEntry))
                                {
                                    // A record missing from the cache is re-read from the block
                                    // mapped to it; the ConcurrentDictionary indexer throws
                                    // KeyNotFoundException for an id no enumeration has yielded.
                                    cachedEntry = ReadBlockExplicitly(_recordsBlocksMap[recordId]);
                                }

                                using (var dataToCopyHandle = cachedEntry.Data.Pin())
                                {
                                    RecordMetadata metadata = cachedEntry.RecordMetadata;

                                    // Copies only the record's Size bytes from its Offset within
                                    // the entry's array; for cached entries that is a batch array
                                    // shared by several records, one 8192-byte slot each.
                                    O3ENative.MemoryCopy(
                                        IntPtr.Add(dataHandle.Ptr, (int)dataBufferOffset),
                                        IntPtr.Add(dataToCopyHandle.Ptr, (int)cachedEntry.Offset),
                                        cachedEntry.RecordMetadata.Size);

                                    // metadata is a stack copy of the entry's metadata, so its
                                    // address stays fixed for this copy.
                                    O3ENative.MemoryCopy(
                                        IntPtr.Add(metadataHandle.Ptr, i * metadataBufferOffsetMultiplier),
                                        new IntPtr(&metadata),
                                        (uint)metadataBufferOffsetMultiplier);

                                    dataBufferOffset += metadata.Size;
                                }
                            }
                        }

                        return dataBufferOffset;
                    }
                },
                TaskCreationOptions.LongRunning);
        }

        public unsafe Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount)
        {
            return Task.Factory.StartNew(
                () =>
                {
                    int dedupeKeySize = Marshal.SizeOf(typeof(O3EDedupeKey));

                    // Records are handled in parallel, and each writes only its own slot at i
                    // times the size of O3EDedupeKey, so the writes never overlap.
                    Parallel.For(0L, recordCount, i =>
                    {
                        ulong recordId = recordsToRead.Block[i];

                        DataCacheEntry cachedEntry;

                        if (!_dataCache.TryGetValue(recordId, out cachedEntry))
                        {
                            cachedEntry = ReadBlockExplicitly(_recordsBlocksMap[recordId]);
                        }

                        using (var handle = keys.Pin(false))
                        {
                            RecordMetadata metadata = cachedEntry.RecordMetadata;

                            // Copies as many bytes as an O3EDedupeKey occupies, starting at the
                            // IntegrityChecksum field of the local metadata copy.
                            O3ENative.MemoryCopy(
                                IntPtr.Add(handle.Ptr, (int)(i * dedupeKeySize)),
                                new IntPtr(&metadata.IntegrityChecksum),
                                (uint)dedupeKeySize);
                        }
                    });
                },
                TaskCreationOptions.LongRunning);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Complexity is my aim!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Complexity is my aim!")]
        public void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            ref IReadRecordsDataAndMetadataContext context)
        {
            // Uses the allocation bitmap taken at construction; the other overload lets a caller
            // walk a different bitmap.
            ReadRecordsDataAndMetadata(data, metadata, blockOffsets, dedupeKeys, blocksBufferOffsets, recordsCount, _allocatedBlocks, ref context);
        }


        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Complexity is my aim!")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Complexity is my aim!")]
        public void ReadRecordsDataAndMetadata(
            IBuffer<byte> data,
            IBuffer<O3ERecordMetadata> metadata,
            IBuffer<ulong> blockOffsets,
            IBuffer<O3EDedupeKey> dedupeKeys,
            IDictionary<ulong, Tuple<uint, uint>> blocksBufferOffsets,
            uint recordsCount,
            IBitmap allocationBitmap,
            ref IReadRecordsDataAndMetadataContext context)

        {
            using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendCustomMessage("ReadRecordsDataAndMetadata for '{0}' records", recordsCount))
            {
                ReadRecordsDataAndMetadataContext correctContext;

                // A null context starts a new pass: the bitmap's extents and their total block
                // count are captured once, and later calls resume from the cursor kept in the
                // context, so the same context must be passed back for every batch of one pass.
                if (context == null)
                {
                    context = new ReadRecordsDataAndMetadataContext();
                    correctContext = (ReadRecordsDataAndMetadataContext)context;

                    correctContext.AllocatedExtents = allocationBitmap.GetExtents().ToArray();
                    correctContext.AllocatedExtentsCount = (ulong)correctContext.AllocatedExtents.Length;
                    correctContext.BlocksToReadCount = (ulong)correctContext.AllocatedExtents.Sum(x => (long)x.Length);
                    correctContext.CurrentExtentIndex = 0;
                    correctContext.CurrentExtentOffset = 0;
                    correctContext.TotallyReadBlocks = 0;
                }
                else
                {
                    correctContext = (ReadRecordsDataAndMetadataContext)context;
                }

                // Counts only the blocks assigned in this call; the result loops below use it as
                // the number of records written.
                correctContext.RecordsReadLastTime = 0;

                ushort processingThreads = (ushort)this._volumeSnapshot.VolumeSnapshotRegistry.LowLevelConfiguration.ArchiveAndReplicationReadThreads;

                List<TaskWork> taskWorks = new List<TaskWork>();
                List<Task> tasks = new List<Task>();

                uint totalBlocksToRead = recordsCount;
                // Example: 10 records over 4 threads gives 2 blocks to each of the first three
                // tasks and 2 + 2 = 4 to the last. With fewer records than threads blocksPerTask
                // is 0 and only the last task gets blocks.
                uint blocksPerTask = totalBlocksToRead / processingThreads;
                uint remainderInBlocks = blocksPerTask + (totalBlocksToRead % processingThreads);

                // Works with no blocks are neither started nor kept, so taskWorks holds only
                // started works, in creation order, which is also the order of their blocks.
                Action<TaskWork> startTask = work =>
                {
                    if (work.BlocksToRead == 0)
                    {
                        return;
                    }

                    taskWorks.Add(work);

                    var task = Task.Factory.StartNew(() => ReadAndProcessRecordsData(work));
                    tasks.Add(task);
                };

                // Each pass takes the next blocksToRead blocks from the cursor on, possibly across
                // several extents. Example: extents (100, 3) and (200, 5), 4 records, 2 threads:
                // task 0 gets (100, 2); task 1 gets (102, 1) and (200, 1), and the cursor is left
                // at extent 1, offset 1 for the next call.
                for (int i = 0; i < processingThreads; i++)
                {
                    var work = new TaskWork { ExtentsToRead = new List<Tuple<ulong, ulong>>() };
                    uint blocksToRead = (i == processingThreads - 1) ? remainderInBlocks : blocksPerTask;

                    while (true)
                    {
                        // Stop reading afterwards
                        if (correctContext.CurrentExtentIndex >= (Int64)correctContext.AllocatedExtentsCount)
                        {
                            startTask(work);
                            correctContext.TotallyReadBlocks += work.BlocksToRead;

                            UInt64 blocksToReadCount = correctContext.BlocksToReadCount;

                            if (correctContext.TotallyReadBlocks != blocksToReadCount)
                            {
                                throw new InvalidOperationException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        O3ELocalization.InvalidBlockCountRead,
                                        blocksToReadCount,
                                        correctContext.TotallyReadBlocks));
                            }

                            break;
                        }

                        var extent = correctContext.AllocatedExtents[correctContext.CurrentExtentIndex];
                        ulong extentTail = extent.Length - correctContext.CurrentExtentOffset;

                        // An extent used up exactly by the else branch below is left with its
                        // offset equal to its length and is skipped here.
                        if (extentTail == 0)
                        {
                            // Move to next extent and continue
                            correctContext.CurrentExtentIndex++;
                            correctContext.CurrentExtentOffset = 0;
                            continue;
                        }

                        // The task needs more than this extent has left, so it takes the whole
                        // tail and carries on in the next extent with what is still missing.
                        if (blocksToRead > extentTail)
                        {
                            var extentBlocksToRead = new Tuple<ulong, ulong>(
                                extent.Index + correctContext.CurrentExtentOffset,
                                extentTail);

                            work.ExtentsToRead.Add(extentBlocksToRead);

                            blocksToRead -= (uint)extentTail;
                            correctContext.RecordsReadLastTime += (uint)extentTail;
                            work.BlocksToRead += (uint)extentTail;

                            // Move to next extent and continue
                            correctContext.CurrentExtentIndex++;
                            correctContext.CurrentExtentOffset = 0;
                        }
                        else
                        {
                            // The rest of the request fits in this extent, exact fit included, so
                            // the task is started and the cursor stays inside this extent.
                            var extentBlocksToRead = new Tuple<ulong, ulong>(
                                extent.Index + correctContext.CurrentExtentOffset,
                                blocksToRead);

                            work.ExtentsToRead.Add(extentBlocksToRead);
                            correctContext.CurrentExtentOffset += blocksToRead;
                            correctContext.RecordsReadLastTime += blocksToRead;
                            work.BlocksToRead += blocksToRead;

                            startTask(work);
                            correctContext.TotallyReadBlocks += work.BlocksToRead;

                            break;
                        }
                    }
                }

                // When no task started, no blocks were left or recordsCount was 0; the output
                // buffers are then untouched and RecordsReadLastTime stays 0.
                if (tasks.Any())
                {
                    // Every task must finish before its private buffers are packed; an exception
                    // from a task comes out of WaitAll wrapped in an AggregateException.
                    Task.WaitAll(tasks.ToArray());

                    int metadataBufferOffsetMultiplier = Marshal.SizeOf(typeof(O3ERecordMetadata));

                    using (var dataBufferHandle = data.Pin(false))
                    using (var metadataBufferHandle = metadata.Pin(false))
                    using (var blockOffsetsBufferHandle = blockOffsets.Pin(false))
                    {
                        uint dataOffset = 0;
                        uint metadataIndex = 0;

                        var notEmptyWorks = taskWorks.Where(x => x != null && x.BlocksToRead > 0);

                        // Works are in block order, so data is packed back to back by
                        // ActualBytesCount, and metadata and block offsets by block index,
                        // matching the indexes used by the two loops below.
                        foreach (var work in notEmptyWorks)
                        {
                            // Actual data move
                            using (var tmpDataHandle = work.ProcessedData.Pin())
                            using (var tmpMetadataHandle = work.RecordMetadata.Pin())
                            using (var tmpBlockOffsetsHandle = work.BlockOffsets.Pin())
                            {
                                O3ENative.MemoryCopy(IntPtr.Add(dataBufferHandle.Ptr, (int)dataOffset), tmpDataHandle.Ptr, work.ActualBytesCount);
                                O3ENative.MemoryCopy(IntPtr.Add(metadataBufferHandle.Ptr, (int)(metadataIndex * metadataBufferOffsetMultiplier)), tmpMetadataHandle.Ptr, (uint)(work.BlocksToRead * metadataBufferOffsetMultiplier));
                                O3ENative.MemoryCopy(IntPtr.Add(blockOffsetsBufferHandle.Ptr, (int)(metadataIndex * sizeof(ulong))), tmpBlockOffsetsHandle.Ptr, work.BlocksToRead * sizeof(ulong));

                                dataOffset += work.ActualBytesCount;
                                metadataIndex += work.BlocksToRead;
                            }
                        }
                    }

                    // Fill data records starts' offsets here
                    if (blocksBufferOffsets != null)
                    {
                        // Maps each block read in this call to the byte offset of its record in
                        // data and its record index; e.g. sizes 3000 and 500 for blocks 7 and 8
                        // give 7 to (0, 0) and 8 to (3000, 1).
                        blocksBufferOffsets.Clear();

                        uint offset = 0;

                        for (int i = 0; i < correctContext.RecordsReadLastTime; i++)
                        {
                            blocksBufferOffsets.Add(blockOffsets.Block[i], new Tuple<uint, uint>(offset, (uint)i));
                            offset += metadata.Block[i].RecordMetadata.Size;
                        }
                    }

                    // FIll keys here
                    if (dedupeKeys != null)
                    {
                        // Each key is copied from its packed record metadata starting at the
                        // IntegrityChecksum field, as in StartReadKeys, into slot i of dedupeKeys.
                        int dedupeKeySize = Marshal.SizeOf(typeof(O3EDedupeKey));

                        unsafe
                        {
                            // fixed pins metadata.Block so that mdBlockPointer stays valid while
                            // the keys are copied.
                            fixed (O3ERecordMetadata* mdBlockPointer = metadata.Block)
                            using (var dedupeKeysHandle = dedupeKeys.Pin(false))
                            {
                                for (int i = 0; i < correctContext.RecordsReadLastTime; i++)
                                {
                                    O3ERecordMetadata meta = *(mdBlockPointer + i);

                                    O3ENative.MemoryCopy(
                                        IntPtr.Add(dedupeKeysHandle.Ptr, i * dedupeKeySize),
                                        new IntPtr(&meta.RecordMetadata.IntegrityChecksum),
                                        (uint)dedupeKeySize);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the reader and both pipelines passed to the constructor, then the cache; the
        /// volume snapshot is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _snapshotFileReader.Dispose();
            _compressionOnlyPipeline.Dispose();
            _compressionOnlyPipelineDvmStyle.Dispose();

            _dataCache.Clear();
            _dataCache.Dispose();
        }

        #endregion

        /// <summary>
        /// Per-task share of a ReadRecordsDataAndMetadata batch: ExtentsToRead holds (first block,
        /// block count) pairs and BlocksToRead their total, both set before the task starts; the
        /// task then fills the arrays and ActualBytesCount.
        /// </summary>
        private class TaskWork
        {
            public byte[] UnprocessedData { get; set; }

            public byte[] ProcessedData { get; set; }

            public O3ERecordMetadata[] RecordMetadata { get; set; }

            public ulong[] BlockOffsets { get; set; }

            public IList<Tuple<ulong, ulong>> ExtentsToRead { get; set; }

            public uint BlocksToRead { get; set; }

            /// <summary>
            /// Sum of the processed record sizes, which is how many bytes of ProcessedData are
            /// packed into the caller's data buffer.
            /// </summary>
            public uint ActualBytesCount { get; set; }
        }

        /// <summary>
        /// Cached decoded record: its metadata plus a byte array and the offset of the record's
        /// data in it. Entries from ProcessRecordsData share one batch array at offsets i times
        /// 8192; entries from ReadBlockExplicitly own their array with offset 0.
        /// </summary>
        private class DataCacheEntry
        {
            public DataCacheEntry(RecordMetadata recordMetadata, byte[] data, uint offset)
            {
                RecordMetadata = recordMetadata;
                Data = data;
                Offset = offset;
            }

            public RecordMetadata RecordMetadata { get; private set; }

            public byte[] Data { get; private set; }

            public uint Offset { get; private set; }

            public override bool Equals(object obj)
            {
                var other = obj as DataCacheEntry;

                if (ReferenceEquals(other, null))
                {
                    return false;
                }

                // Two entries are equal when DedupeHash and IntegrityChecksum match, whatever
                // their Data or Offset.
                return RecordMetadata.DedupeHash == other.RecordMetadata.DedupeHash
                    && RecordMetadata.IntegrityChecksum == other.RecordMetadata.IntegrityChecksum;
            }

            public override int GetHashCode()
            {
                return 17 ^ RecordMetadata.GetHashCode();
            }

            public static bool operator ==(DataCacheEntry left, DataCacheEntry right)
            {
                if (ReferenceEquals(left, null))
                {
                    return ReferenceEquals(right, null);
                }

                return left.Equals(right);
            }

            public static bool operator !=(DataCacheEntry left, DataCacheEntry right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// Runs on a task: reads the task's extents in chunks, converts all its blocks in one call
        /// and totals the resulting record sizes. Every array is sized from BlocksToRead, so
        /// ExtentsToRead must add up to exactly that count.
        /// </summary>
        private void ReadAndProcessRecordsData(TaskWork work)
        {
            uint blockSize = (uint)(_encrypted ? O3EConstants.BlockSize : 8192);
            uint readBufferSize = _volumeSnapshot.VolumeSnapshotRegistry.LowLevelConfiguration.ReadBufferSize;
            uint desiredExtentSize = readBufferSize / blockSize;

            work.UnprocessedData = new byte[blockSize * work.BlocksToRead];
            work.BlockOffsets = new ulong[work.BlocksToRead];
            // Each processed record gets an 8192-byte slot, whatever the stored block size.
            work.ProcessedData = new byte[8192 * work.BlocksToRead];
            work.RecordMetadata = new O3ERecordMetadata[work.BlocksToRead];

            int offsetInUnprocessedDataBuffer = 0;
            int firstBlockOffset = 0;

            using (var pin = work.UnprocessedData.Pin())
            {
                foreach (var extent in work.ExtentsToRead)
                {
                    ulong blocksInExtent = extent.Item2;
                    ulong blockOffset = extent.Item1;

                    while (blocksInExtent != 0)
                    {
                        // Example: with 128-block chunks, an extent of 300 blocks is read as 128,
                        // 128 and 44 blocks, each appended after the previous one.
                        ulong toRead = desiredExtentSize >= blocksInExtent ? blocksInExtent : desiredExtentSize;
                        ulong byteOffset = blockOffset * blockSize;
                        ulong byteLength = toRead * blockSize;

                        _snapshotFileReader.Read(IntPtr.Add(pin.Ptr, offsetInUnprocessedDataBuffer).ToNonOwningBuffer(pin.Size), byteOffset, byteLength);

                        for (int bl = 0; bl < (int)toRead; bl++)
                        {
                            work.BlockOffsets[firstBlockOffset + bl] = blockOffset + (ulong)bl;
                        }

                        offsetInUnprocessedDataBuffer += (Int32)byteLength;
                        firstBlockOffset += (Int32)toRead;

                        blockOffset += toRead;
                        blocksInExtent -= toRead;
                    }
                }

                using (var processedPin = work.ProcessedData.Pin())
                using (var processedMeta = work.RecordMetadata.Pin())
                using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(
                            Replay.Common.O3E.Phantom.Contracts.OperationTypes.DataProcessing,
                            ((IO3EStorageGroupInternal)_volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName,
                            work.BlocksToRead))
                {
                    // Here process the data if necessary (compress, dedupe, encrypt)
                    if (_encrypted)
                    {
                        O3EDataHelpers.DataBufferToRawDataAndMetadataDvmStyle(
                            processedPin.Ptr,
                            processedMeta.Ptr,
                            pin.Ptr,
                            work.BlocksToRead);
                    }
                    else
                    {
                        _compressionOnlyPipelineDvmStyle.ProcessRecordsForWrite(
                            pin.Ptr,
                            processedPin.Ptr,
                            processedMeta.Ptr,
                            work.BlocksToRead);
                    }
                }

                // ActualBytesCount starts at zero for a new work, and each work is processed once,
                // so it ends as the total size of the records.
                for (int i = 0; i < work.BlocksToRead; i++)
                {
                    uint actualRecordSize = work.RecordMetadata[i].RecordMetadata.Size;
                    Debug.Assert(actualRecordSize > 0, "Sanity check");
                    work.ActualBytesCount += actualRecordSize;
                }
            }
        }

        /// <summary>
        /// Converts a staged batch into records and puts each one in the cache and map. As an
        /// iterator, none of this runs until the first MoveNext. Each record is cached and mapped
        /// only as it is yielded, so a caller that stops early leaves the batch's later records out
        /// of both.
        /// </summary>
        private IEnumerable<Tuple<ulong, ulong>> ProcessRecordsData(
            IntPtr unprocessedDataBufferPin,
            O3ERecordMetadata[] recordsMetadataBuffer,
            ulong[] blockOffsetsBuffer,
            IntPtr recordsMetadataBufferPin,
            uint recordsCount)
        {
            // Now compress them

            byte[] dataBuffer;

            // Encrypted blocks go through the data helper into 8192-byte slots, with metadata
            // written through the pinned recordsMetadataBuffer pointer.
            if (_encrypted)
            {
                dataBuffer = new byte[8192 * recordsCount];

                using (var dataBufferPin = dataBuffer.Pin())
                {
                    O3EDataHelpers.DataBufferToRawDataAndMetadata(
                        dataBufferPin.Ptr,
                        recordsMetadataBufferPin,
                        unprocessedDataBufferPin,
                        recordsCount);
                }
            }
            else
            {
                // Plain blocks go through the compression-only pipeline into 8192-byte slots, with
                // metadata written to the same pinned buffer.
                var processedExtentBuffer = new byte[8192 * recordsCount];

                using (var processedExtentBufferPin = processedExtentBuffer.Pin())
                using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(
                       OperationTypes.DataProcessing,
                       ((IO3EStorageGroupInternal)_volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName,
                       recordsCount))
                {
                    _compressionOnlyPipeline.ProcessRecordsForWrite(
                        unprocessedDataBufferPin,
                        processedExtentBufferPin.Ptr,
                        recordsMetadataBufferPin,
                        recordsCount);
                }

                dataBuffer = processedExtentBuffer;
            }

            // Update cache and generate result enumerator

            for (ulong i = 0; i < recordsCount; i++)
            {
                // Slot i lines up with the blockOffsetsBuffer slot that GetIndexEntries filled for
                // the same staged block.
                ulong block = blockOffsetsBuffer[i];

                // This is not very fancy object-oriented yet, but making it more OO-like yields performance penalties...
                var cacheEntry = new DataCacheEntry(recordsMetadataBuffer[i].RecordMetadata.ToDvmRecordMetadata(), dataBuffer, (uint)(i * 8192));

                // The entry carries the metadata converted by ToDvmRecordMetadata, and every entry
                // of the batch shares dataBuffer at offset i times 8192.
                _dataCache.Add(recordsMetadataBuffer[i].RecordId, cacheEntry);
                // TryAdd keeps the first block seen for a record id and ignores later ones.
                _recordsBlocksMap.TryAdd(recordsMetadataBuffer[i].RecordId, block);

                yield return new Tuple<ulong, ulong>(block, recordsMetadataBuffer[i].RecordId);
            }
        }

        /// <summary>
        /// Reads and converts one block when its record is no longer in the cache; the entry is
        /// returned to the caller without being cached.
        /// </summary>
        private unsafe DataCacheEntry ReadBlockExplicitly(ulong block)
        {
            O3ERecordMetadata metadata;
            byte[] decryptedData;

            if (_encrypted)
            {
                var unprocessedData = new byte[O3EConstants.BlockSize];

                var dataBuffer = new byte[8192];

                using (var unencryptedPin = unprocessedData.Pin())
                {
                    // Encrypted blocks are O3EConstants.BlockSize bytes long and addressed in that
                    // unit.
                    _snapshotFileReader.Read(unencryptedPin, block * O3EConstants.BlockSize, O3EConstants.BlockSize);

                    using (var dataBufferPin = dataBuffer.Pin())
                    {
                        O3EDataHelpers.DataBufferToRawDataAndMetadata(
                            dataBufferPin.Ptr,
                            new IntPtr(&metadata),
                            unencryptedPin.Ptr,
                            1);
                    }
                }

                // Only the record's Size bytes are kept, so the entry owns an array of exactly
                // that length, read from offset 0.
                decryptedData = new byte[metadata.RecordMetadata.Size];
                Buffer.BlockCopy(dataBuffer, 0, decryptedData, 0, (int)metadata.RecordMetadata.Size);
            }
            else
            {
                var processedExtentBuffer = new byte[8192];
                var unprocessedExtentBuffer = new byte[8192];

                using (var processedExtentBufferPin = processedExtentBuffer.Pin())
                using (var unprocessedExtentBufferPin = unprocessedExtentBuffer.Pin())
                {
                    // The stored block is read into processedExtentBuffer, and the pipeline writes
                    // the record into unprocessedExtentBuffer, which becomes the entry's data at
                    // its full 8192 bytes.
                    _snapshotFileReader.Read(
                        processedExtentBufferPin,
                        block * 8192,
                        8192);

                    using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(
                           OperationTypes.DataProcessing,
                           ((IO3EStorageGroupInternal)_volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName,
                           8192))
                    {
                        _compressionOnlyPipeline.ProcessRecordsForWrite(
                            processedExtentBufferPin.Ptr,
                            unprocessedExtentBufferPin.Ptr,
                            new IntPtr(&metadata),
                            1);
                    }

                    decryptedData = unprocessedExtentBuffer;
                }
            }

            var cacheEntry = new DataCacheEntry(metadata.RecordMetadata.ToDvmRecordMetadata(), decryptedData, 0);
            return cacheEntry;
        }
    }
}
