using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// A class that represents a writer for an O3E volume snapshot
    /// </summary>
    public sealed class O3EVolumeSnapshotWriter : IO3EVolumeSnapshotReaderWriter
    {
        /// <summary>
        /// Initializes an instance of <see cref="O3EVolumeSnapshotWriter"/>
        /// </summary>
        internal O3EVolumeSnapshotWriter(IO3EVolumeSnapshotInternal volumeSnapshot,
                                         IO3EDataFileWriter snapshotFileWriter,
                                         IO3EJustAnotherLayerOfSnapshotDataFileReader snapshotFileReader,
                                         IO3ERecordProcessingPipeline pipeline)
        {
            _volumeSnapshot = volumeSnapshot;
            _snapshotFileWriter = snapshotFileWriter;
            _snapshotFileReader = snapshotFileReader;
            _pipeline = pipeline;

            _readerWriterLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

            // One bit is kept per DefaultAlignment block of capacity. The two extra bits match the
            // two extra blocks that unaligned reads and writes cover past the requested length.
            var bitmapCapacity = (ulong) System.Math.Ceiling(volumeSnapshot.Specification.Capacity / (double) O3EConstants.DefaultAlignment) + 2;
            _blockWritableBitmap = new SparseBitmap(bitmapCapacity);
            _blockWritableBitmapWriter = new BitmapWriter(_blockWritableBitmap, O3EConstants.DefaultAlignment);

            _encrypted = _volumeSnapshot.Specification.IsEncrypted;
            _contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter>();

            // Changed blocks are held in memory and reach the snapshot file only through the
            // callbacks, so the file is current only after Flush.
            _sparseWriteBuffer = new SparseWriteBuffer(alignment: O3EConstants.DefaultAlignment,
                                                       blockCount: 16,
                                                       capacity: O3EConstants.DefaultAlignment,    // force at least this much of i/o on the on flush event
                                                       blockAllocationSize: 128 * 1024 * 1024,
                                                       readCallback: (offset, length, buffer) => (uint) _snapshotFileWriter.Read(buffer.ToNonOwningBuffer((int) length), offset, length),
                                                       writeCallback: (offset, length, buffer) => _snapshotFileWriter.Write(buffer.ToNonOwningBuffer((int) length), offset, length),
                                                       flushCallback: () => _snapshotFileWriter.Flush());
        }

        #region IO3EVolumeSnapshotReaderWriter
        /// <summary>
        /// Writes the specified buffer of data at the indicated offset
        /// </summary>
        /// <param name="buffer">Buffer with data</param>
        /// <param name="offset">Offset</param>
        /// <param name="length">Number of bytes to write</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "They are disposed")]
        public void Write(IBuffer buffer, ulong offset, ulong length)
        {
            // A write lock is taken rather than a read lock. The buffer and bitmap are both
            // changed, and the recursive policy lets the ReadInternal call below enter its own
            // locks on this thread.
            _readerWriterLock.EnterWriteLock();
            try
            {
                // optimized approach
                if (offset % O3EConstants.DefaultAlignment == 0 && length % O3EConstants.DefaultAlignment == 0)
                {
                    _sparseWriteBuffer.Write(offset, (uint) length, buffer.Ptr);
                    UpdateBitmapWithWriteOperation(offset, length);
                }
                else    // snapshot is aligned to D3B (8KB blocks), so we might need to read/realign the data
                {
                    // align starting offset and length
                    ulong blockOffset = offset / O3EConstants.DefaultAlignment;
                    // Two blocks beyond the whole blocks in length cover a start that falls inside
                    // a block and a tail that runs past a block end. Example with 8192-byte
                    // blocks: offset 10000, length 5000 gives blockOffset 1, blockCount 2, so the
                    // covered range is 8192..24575 and holds 10000..14999.
                    ulong blockCount = (length / O3EConstants.DefaultAlignment) + 2;

                    ulong alignedOffset = blockOffset * O3EConstants.DefaultAlignment;
                    ulong alignedLength = blockCount * O3EConstants.DefaultAlignment;

                    using (var contextHolder = _contextHolder.ObtainDataProcessingContext())
                    {
                        // Here offset and length are block numbers rather than bytes, which is why
                        // true is passed. The read returns the current contents of the whole
                        // aligned range, already merged with earlier writes, so the new bytes are
                        // laid over up-to-date data.
                        ReadInternal(contextHolder.AlignedOriginalDataBuffer, blockOffset, blockCount, true);

                        // delta is where the caller's offset falls inside the first block, in the
                        // range 0..DefaultAlignment-1. Example: 10000 - 8192 = 1808.
                        var delta = offset - alignedOffset;
                        var buff = System.IntPtr.Add(contextHolder.AlignedOriginalDataBuffer.Ptr, (int) delta);

                        // The caller's bytes are copied into the read-back image at delta. The
                        // bytes around them keep their current values, so whole blocks can be
                        // written back.
                        O3ENative.MemoryCopy(buff, buffer.Ptr, (uint) length);

                        // The whole aligned range is written back, so the buffer and the bitmap
                        // only ever hold whole blocks.
                        _sparseWriteBuffer.Write(alignedOffset, (uint) alignedLength, contextHolder.AlignedOriginalDataBuffer.Ptr);
                        UpdateBitmapWithWriteOperation(alignedOffset, alignedLength);
                    }
                }

                // This is set only after a write completes, so Dispose flushes and updates the
                // timestamp and size only when something was written.
                _modified = true;
            }
            finally
            {
                _readerWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Writes the specified buffer of data at the indicated offset
        /// </summary>
        /// <param name="buffer">Buffer with data</param>
        /// <param name="offset">Offset</param>
        /// <param name="length">Number of bytes to write</param>
        public void Write(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            using (var bufferPtr = buffer.Pin())
            {
                Write(bufferPtr, offset, length);
            }
        }

        /// <summary>
        /// Flushes the changes to the files
        /// </summary>
        public void Flush()
        {
            _readerWriterLock.EnterWriteLock();
            try
            {
                // The buffered blocks are written before the bitmap is stored, so the stored
                // bitmap never marks blocks whose data has not reached the file yet.
                _sparseWriteBuffer.Flush();
                WriteBitmapToFile();
            }
            finally
            {
                _readerWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the specified block of data
        /// </summary>
        /// <param name="buffer">Buffer where the data will be put</param>
        /// <param name="offset">Where the data block starts on this snapshot(offset in bytes)</param>
        /// <param name="length">Number of bytes to be read</param>
        public void Read(IBuffer buffer, ulong offset, ulong length)
        {
            ReadInternal(buffer, offset, length, false);
        }

        /// <summary>
        /// Reads the specified block of data
        /// </summary>
        /// <param name="buffer">Buffer where the data will be put</param>
        /// <param name="offset">Where the data block starts on this snapshot(offset in bytes)</param>
        /// <param name="length">Number of bytes to be read</param>
        public void Read(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            using (var bufferPtr = buffer.Pin())
            {
                ReadInternal(bufferPtr, offset, length, false);
            }
        }

        /// <summary>
        /// Gets the bitmap which indicates which positions of this snapshot store actual data
        /// </summary>
        public IBitmap GetAllocatedBlocks()
        {
            return _volumeSnapshot.GetAllocatedBlocks();
        }

        /// <summary>
        /// Gets the biggest offset among the blocks with data
        /// </summary>
        /// <remarks>It's used to determine the minimum size needed for a snapshot</remarks>
        public ulong GetMaxBlockOffset()
        {
            return _volumeSnapshot.GetMaxBlockOffset();
        }

        /// <summary>
        /// Releases the resources used by this object
        /// </summary>
        public void Dispose()
        {
            // When nothing was written, the flush and the timestamp and size updates are skipped
            // entirely.
            if (_modified)
            {
                Flush();
                UpdateModifiedTimestamp();
                UpdateWritableSize();
            }

            _sparseWriteBuffer.Dispose();
            _snapshotFileWriter.Dispose();
            _snapshotFileReader.Dispose();
            _readerWriterLock.Dispose();
            _pipeline.Dispose();
            _contextHolder.Dispose();
            _blockWritableBitmapWriter.Dispose();
        }
        #endregion


        /// <summary>
        /// Reads the specified block of data
        /// </summary>
        /// <param name="buffer">Buffer where the data will be put</param>
        /// <param name="offset">Where the data block starts on this snapshot(offset in bytes or sectors)</param>
        /// <param name="length">Number of bytes to be read</param>
        /// <param name="usedDataBlocks">Indicates if the specified offset and length are in terms of sectors instead of bytes</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "They are disposed")]
        private void ReadInternal(IBuffer buffer, ulong offset, ulong length, bool usedDataBlocks)
        {
            _readerWriterLock.EnterUpgradeableReadLock();
            try
            {
                // Encrypted snapshots store each block as a BlockSize record in the file, while
                // plain ones store DefaultAlignment bytes per block. File offsets are scaled by
                // this value, and disk offsets always by DefaultAlignment.
                var dataBlockSize = _encrypted ? O3EConstants.BlockSize : O3EConstants.DefaultAlignment;

                // Uses the data blocks units instead of the bytes
                var dataBlockOffset = usedDataBlocks ? offset : offset / O3EConstants.DefaultAlignment;
                // For byte requests, two extra blocks cover an unaligned start and end. The copy
                // loop below stops once bytesRemaining reaches zero, so the surplus is never
                // copied to the caller.
                var dataBlockCount = usedDataBlocks ? length : (length / O3EConstants.DefaultAlignment) + 2;

                // Aligns the needed data blocks with the record offset and record count
                var offsetInFile = dataBlockOffset * dataBlockSize;
                var alignedOffsetInDisk = dataBlockOffset * O3EConstants.DefaultAlignment;
                // In block mode offset is a whole block number, so delta is always 0 there.
                var delta = (usedDataBlocks ? offset * O3EConstants.DefaultAlignment : offset) - alignedOffsetInDisk;

                // One context buffer holds at most MaxRecordsPerOperation records, so larger
                // requests are rejected rather than split.
                if (dataBlockCount > _contextHolder.MaxRecordsPerOperation)
                {
                    throw new System.InvalidOperationException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                                       DR.O3ELocalization.TooMuchRecords,
                                                                                       dataBlockCount,
                                                                                       _contextHolder.MaxRecordsPerOperation));
                }

                using (var contextHolder = _contextHolder.ObtainDataProcessingContext())
                {
                    // The stored data is read for the whole range even if every block is
                    // overwritten in memory. Which source to use is decided per block below.
                    _snapshotFileReader.Read(contextHolder.AlignedOriginalDataBuffer, offsetInFile, dataBlockCount * dataBlockSize);

                    if (_encrypted)
                    {
                        // Encrypted records are first split into data and metadata so the pipeline
                        // can decrypt them into ProcessedDataBuffer.
                        O3EDataHelpers.DataBufferToRawDataAndMetadata(contextHolder.DataBlocksBuffer.Ptr,
                                                                      contextHolder.RecordsMetadataBuffer.Ptr,
                                                                      contextHolder.AlignedOriginalDataBuffer.Ptr,
                                                                      (uint) dataBlockCount);

                        using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(O3EConstants.DecryptPerformance, ((IO3EStorageGroupInternal) _volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName, dataBlockCount * O3EConstants.DefaultAlignment))
                        {
                            _pipeline.ProcessRecordsForRead(contextHolder.DataBlocksBuffer.Ptr,
                                                            contextHolder.ProcessedDataBuffer.Ptr,
                                                            contextHolder.RecordsMetadataBuffer.Ptr,
                                                            (uint) dataBlockCount);
                        }
                    }

                    // check to see if any of the blocks are in "writable_bitmap" read from the in-memory version, if such a change is needed
                    bool needToMergeWritableBlocks = false;

                    for (var blockIdx = dataBlockOffset; blockIdx < dataBlockOffset + dataBlockCount; ++blockIdx)
                    {
                        // This stops at the first changed block. The sparse buffer is read only
                        // when at least one block in the range is set in the bitmap.
                        needToMergeWritableBlocks = _blockWritableBitmap.GetAt(blockIdx);
                        if (needToMergeWritableBlocks)
                            break;
                    }

                    if (needToMergeWritableBlocks)
                    {
                        // The lock moves up from the upgradeable read lock here, because reading
                        // the sparse buffer may load blocks through its read callback.
                        _readerWriterLock.EnterWriteLock();
                        try
                        {
                            // The buffer is read for the whole range, so WrittenDataBuffer lines
                            // up block for block with the other buffers and one sourceOffset works
                            // for all of them.
                            _sparseWriteBuffer.Read(dataBlockOffset * O3EConstants.DefaultAlignment,
                                                    (uint) (dataBlockCount * O3EConstants.DefaultAlignment),
                                                    contextHolder.WrittenDataBuffer.Ptr);
                        }
                        finally
                        {
                            _readerWriterLock.ExitWriteLock();
                        }
                    }

                    var bytesRemaining = usedDataBlocks ? length * O3EConstants.DefaultAlignment :
                                                            length;
                    var destinationOffset = 0;

                    ulong sourceOffset = delta;

                    for (var blockIdx = dataBlockOffset; blockIdx < dataBlockOffset + dataBlockCount; ++blockIdx)
                    {
                        Replay.Common.Containers.Contracts.Buffers.IBuffer bufferToUse;

                        // Each block is taken from exactly one source, chosen in this order:
                        // in-memory written data, then decrypted data, then raw file data.
                        var recordPresentInSeparatedWritableFile = _blockWritableBitmap.GetAt(blockIdx);
                        if (recordPresentInSeparatedWritableFile)
                        {
                            bufferToUse = contextHolder.WrittenDataBuffer;
                        }
                        else if (_encrypted)
                        {
                            bufferToUse = contextHolder.ProcessedDataBuffer;
                        }
                        else
                        {
                            bufferToUse = contextHolder.AlignedOriginalDataBuffer;
                        }

                        ulong bytesToCopy = 0;

                        // Only the first block starts at delta. Every later block is copied from
                        // its start.
                        if (blockIdx == dataBlockOffset)
                        {
                            bytesToCopy = System.Math.Min(bytesRemaining, O3EConstants.DefaultAlignment - delta);
                        }
                        else
                        {
                            bytesToCopy = System.Math.Min(bytesRemaining, O3EConstants.DefaultAlignment);
                        }

                        if (bytesToCopy > 0)
                        {
                            O3ENative.MemoryCopy(System.IntPtr.Add(buffer.Ptr, destinationOffset), System.IntPtr.Add(bufferToUse.Ptr, (int) sourceOffset), (uint) bytesToCopy);

                            bytesRemaining -= bytesToCopy;
                            // sourceOffset advances through the same byte positions in every
                            // buffer. This stays correct only because all three buffers are laid
                            // out block for block from dataBlockOffset.
                            sourceOffset += bytesToCopy;
                            destinationOffset += (int) bytesToCopy;
                        }
                    }
                }
            }
            finally
            {
                _readerWriterLock.ExitUpgradeableReadLock();
            }
        }

        private void WriteBitmapToFile()
        {
            _volumeSnapshot.UpdateWritableBitmap(_blockWritableBitmap);
        }

        private void UpdateWritableSize()
        {
            // The size stored is the count of changed blocks, not a byte count.
            _volumeSnapshot.UpdateWritableSize(_blockWritableBitmap?.CountSetBits() ?? 0u);
        }

        private void UpdateModifiedTimestamp()
        {
            _volumeSnapshot.UpdateModifiedTimestamp();
        }

        private void UpdateBitmapWithWriteOperation(ulong offset, ulong length)
        {
            _blockWritableBitmapWriter.WriteIopToBitmap(offset, length);
        }

        private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
        private readonly IO3EDataFileWriter _snapshotFileWriter;
        private readonly IO3EJustAnotherLayerOfSnapshotDataFileReader _snapshotFileReader;
        private readonly IO3ERecordProcessingPipeline _pipeline;
        private readonly IBitmap _blockWritableBitmap;
        private readonly BitmapWriter _blockWritableBitmapWriter;
        private readonly System.Threading.ReaderWriterLockSlim _readerWriterLock;

        private readonly bool _encrypted;
        private readonly IEncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter> _contextHolder;
        private readonly ISparseWriteBuffer _sparseWriteBuffer;
        private bool _modified;
    }
}
