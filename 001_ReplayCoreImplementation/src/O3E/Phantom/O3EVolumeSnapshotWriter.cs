using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using CodeAnalysisWarnings = System.Diagnostics.CodeAnalysis.SuppressMessageAttribute;


namespace Replay.Core.Implementation.O3E.Phantom
{
   /// <summary>
   /// O3E snapshot writer class
   /// </summary>
   public sealed class O3EVolumeSnapshotWriter : IO3EVolumeSnapshotReaderWriter
   {
      // The reason for fixing of unalligned metadata: The metadata is described in records structure of 4096 bytes, containing checksum values.
      // The actual lenght of bitmap debum data however can later become unalligned, becausethe length of an reocrd can be calculated as length
      // of actual block, for which 4096 bytes are metadata.
      // But we want the actual data to be aligned on 4096 bytes,
      private const int FixUnalignedVolumeBitmapSize = 2;

      private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
      private readonly IO3EDataFileWriter _snapshotFileWriter;

      private readonly IO3ERecordProcessingPipeline _pipeline;

      private readonly IBitmap _blockWritableBitmap;
      private readonly BitmapWriter _blockWritableBitmapWriter;

      private readonly ReaderWriterLockSlim _readerWriterLock;

      private readonly bool _encrypted;

      //Even though the context holder is set to not limit, we have to have one to avoid duplication of
      // Checksum and encryption service reacreations.
      private readonly IEncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter>
         _contextHolder;

      private readonly ISparseWriteBuffer _sparseWriteBuffer;

      private bool _modified;

      /// <summary>
      /// Builds the per-snapshot lock, the written-block bitmap and the batching write buffer; the
      /// writer owns snapshotFileWriter and pipeline and disposes both in Dispose.
      /// </summary>
      internal O3EVolumeSnapshotWriter(IO3EVolumeSnapshotInternal volumeSnapshot,
         IO3EDataFileWriter snapshotFileWriter, IO3ERecordProcessingPipeline pipeline)
      {
         _volumeSnapshot = volumeSnapshot;
         _snapshotFileWriter = snapshotFileWriter;
         _pipeline = pipeline;

         _readerWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

         _encrypted = volumeSnapshot.Specification.IsEncrypted;

         // Stored record size: encrypted records use O3EConstants.BlockSize per 8192 data bytes,
         // because the helpers split each stored record into data and metadata; plain records are
         // stored as 8192 bytes.
         var blockSize = _encrypted ? O3EConstants.BlockSize : 8192;

         // One entry per 8192-byte logical block, rounded up, plus FixUnalignedVolumeBitmapSize
         // spare entries, e.g. Capacity 20000 gives ceil(2.44) = 3, plus 2 = 5.
         var bitmapSize = (ulong) Math.Ceiling((double) volumeSnapshot.Specification.Capacity / 8192) +
                          FixUnalignedVolumeBitmapSize;

         //Currently we won't populate the bitmpa with existing data, here will be bmap files with data later.
         _blockWritableBitmap = new SparseBitmap(bitmapSize, 8192);
         _blockWritableBitmapWriter = new BitmapWriter(_blockWritableBitmap, 8192);

         _contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter>();
         // Sixteen stored records, e.g. 16 * 8192 = 131072 bytes when not encrypted.
         var bufferSize = 16*blockSize;
         // All reads in this class also go through this buffer rather than straight to
         // snapshotFileWriter; its callbacks read, write and flush through snapshotFileWriter.
         _sparseWriteBuffer = new SparseWriteBuffer(blockSize, bufferSize, 8192, 134217728,
            (offset, length, buffer) => (uint) _snapshotFileWriter.Read(buffer.ToNonOwningBuffer((int) length), offset, length),
            (offset, length, buffer) => _snapshotFileWriter.Write(buffer.ToNonOwningBuffer((int) length), offset,
               length), () => _snapshotFileWriter.Flush());
      }

      [CodeAnalysisWarnings("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
         Justification = "They are disposed")]
      public void Write(IBuffer buffer, ulong offset, ulong length)
      {
         // Get an exclusive lock during write operation.
         _readerWriterLock.EnterWriteLock();
         try
         {
            // create read context for aligned blocks
            var blockOffset = offset/8192;
            var blockCount = length/8192;
            //align blocks
            if (offset%8192 != 0)
               blockCount++;
            if (length%8192 != 0)
               blockCount++;

            var actualBlockSize = _encrypted ? O3EConstants.BlockSize : 8192;
            var blockOffsetActual = blockOffset*8192;
            var blockLengthActual = blockCount*8192;

            // Stored offsets scale by the stored record size, so when encrypted the file position
            // differs from the logical position.
            var blockOffsetEncrypted = blockOffset*actualBlockSize;
            var blockLengthEncrypted = blockCount*actualBlockSize;

            if (blockCount > _contextHolder.MaxRecordsPerOperation)
            {
               throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                  O3ELocalization.TooMuchRecords, blockCount, _contextHolder.MaxRecordsPerOperation));
            }

            // Read-modify-write: whole blocks are read and decrypted first so bytes around the
            // caller's range keep their stored content when the blocks are re-encrypted and
            // written back.
            using (var dataProcessingContext = _contextHolder.ObtainDataProcessingContext())
            {
               // Read the alligned blocks to write buffer
               ReadInternalAlligned(dataProcessingContext
                  , blockOffsetEncrypted, blockLengthEncrypted, (uint) blockCount);

               // insert/replace the passed buffer into the read buffer
               O3ENative.MemoryCopy(dataProcessingContext.ProcessedDataBuffer.Ptr + (int) (offset - blockOffsetActual), buffer.Ptr, (uint) length);

               IBuffer bufferToWrite;
               // Encryption writes ciphertext and per-record metadata to separate buffers, which
               // are then interleaved into the stored record layout.
               if (_encrypted)
               {
                  // this encrypts the data
                  _pipeline.ProcessRecordsForWrite(dataProcessingContext.ProcessedDataBuffer.Ptr,
                     dataProcessingContext.WrittenDataBuffer.Ptr,
                     dataProcessingContext.RecordsMetadataBuffer.Ptr,
                     (uint) blockCount);

                  O3EDataHelpers.DataBufferFromRawDataAndMetadata(dataProcessingContext.WrittenDataBuffer.Ptr,
                     dataProcessingContext.RecordsMetadataBuffer.Ptr, dataProcessingContext.DataBlocksBuffer.Ptr, (uint) blockCount);

                  bufferToWrite = dataProcessingContext.DataBlocksBuffer;
               }
               else
               {
                  bufferToWrite = dataProcessingContext.ProcessedDataBuffer;
               }

               //write batched data.
               _sparseWriteBuffer.Write(blockOffsetEncrypted, (uint) blockLengthEncrypted, bufferToWrite.Ptr);
            }

            // Makes Dispose flush and update the timestamp and writable size.
            _modified = true;

            // The bitmap tracks logical 8192-aligned ranges, not stored offsets.
            UpdateBitmapWithWriteOperation(blockOffsetActual, blockLengthActual);
            // But we do NOT update the file information: not needed by spec and slow
         }
         finally
         {
            // Release the exclusive lock.
            _readerWriterLock.ExitWriteLock();
         }
      }

      public void Write(IBuffer<byte> buffer, ulong offset, ulong length)
      {
         // ensure the buffer will not be disposed by whom we are called.
         using (var pinnedBuffer = buffer.Pin(false))
         {
            Write(pinnedBuffer, offset, length);
         }
      }

      /// <summary>
      /// The write buffer is flushed before the bitmap is stored, so the bitmap never describes
      /// data still held only in memory.
      /// </summary>
      public void Flush()
      {
         // exclusive lock to prevent write operation while flush part is unfinished
         _readerWriterLock.EnterWriteLock();
         try
         {
            // Ensure write buffer is written to disk and close it.
            _sparseWriteBuffer.Flush();

            // Update and write bitmap file
            WriteBitmapToFile();
         }
         finally
         {
            // Release the exclusive lock.
            _readerWriterLock.ExitWriteLock();
         }
      }

      // All the NON-write operations may run concurrent as these are not updating info.

      public void Read(IBuffer buffer, ulong offset, ulong length)
      {
         ReadInternal(buffer, offset, length);
      }

      public void Read(IBuffer<byte> buffer, ulong offset, ulong length)
      {
         using (var pinnedBuffer = buffer.Pin(false))
            ReadInternal(pinnedBuffer, offset, length);
      }

      public IBitmap GetAllocatedBlocks()
      {
         return _volumeSnapshot.GetAllocatedBlocks();
      }

      public ulong GetMaxBlockOffset()
      {
         return _volumeSnapshot.GetMaxBlockOffset();
      }

      /// <summary>
      /// Disposes resources and close the parent storage group (which leads to export completion)
      /// </summary>
      [CodeAnalysisWarnings("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is Dispose!")]
      public void Dispose()
      {
         // Flush, then timestamp, then writable size; any failure skips the remaining steps and is
         // swallowed so the resources below are always disposed.
         if (_modified)
         {
            // Order of closing:
            // Write bitmap file
            // Write M=<Timestamp> attribute to file
            // Write collapsed bitmap file
            // Update metadata file
            // Note that collapsed bitmap file may always be recreated from expanded bitmap file, which is not stored
            // on O3E, but this is some effort.
            //
            // Do not write failed operation to disk, otherwise the next snapshot
            // may be broken
            try
            {
               Flush();
               //Now update metadata
               UpdateModifiedTimestamp();
               UpdateWritableSize();
            }
            catch (Exception)
            {
               //Ignore any error here not to damage the system again
            }
         }

         // The buffer's callbacks use snapshotFileWriter, so the buffer goes first.
         _sparseWriteBuffer.Dispose();
         _snapshotFileWriter.Dispose();
         _readerWriterLock.Dispose();

         _pipeline.Dispose();

         _contextHolder.Dispose();
         _blockWritableBitmapWriter.Dispose();
      }

      [CodeAnalysisWarnings("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
         Justification = "They are disposed")]
      private void ReadInternal(IBuffer buffer, ulong offset, ulong length)
      {
         // Only one thread can hold the upgradeable read lock at a time, so ReadInternal calls do
         // not overlap each other or a Write.
         _readerWriterLock.EnterUpgradeableReadLock();
         try
         {
            var blockSize = _encrypted ? O3EConstants.BlockSize : 8192;

            var blockOffset = offset/8192;
            var blockCount = length/8192;
            //align blocks
            if (offset%8192 != 0)
               blockCount++;
            if (length%8192 != 0)
               blockCount++;

            var blockOffsetActual = blockOffset*8192;

            var blockOffsetEncrypted = blockOffset*blockSize;
            var blockLengthEncrypted = blockCount*blockSize;

            // Offset of the requested data inside the first block, e.g. offset 10000 gives delta
            // 10000 - 8192 = 1808.
            var delta = offset - blockOffsetActual;

            // Requests larger than one context can hold are rejected before a context is taken.
            if (blockCount > _contextHolder.MaxRecordsPerOperation)
            {
               throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                  O3ELocalization.TooMuchRecords, blockCount, _contextHolder.MaxRecordsPerOperation));
            }
            using (var dataProcessingContext = _contextHolder.ObtainDataProcessingContext())
            {
               //replace requested block
               ReadInternalAlligned(dataProcessingContext,
                  blockOffsetEncrypted, blockLengthEncrypted,  (uint) blockCount);

               // Copies only the requested length, starting delta bytes into the first block.
               O3ENative.MemoryCopy(buffer.Ptr, dataProcessingContext.ProcessedDataBuffer.Ptr + (int) delta, (uint) length);
            }
         }
         finally
         {
            _readerWriterLock.ExitUpgradeableReadLock();
         }
      }

      [CodeAnalysisWarnings("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
         Justification = "They are disposed")]
      private void ReadInternalAlligned(EncryptionDataProcessingContextForSnapshotWriter dataProcessingContext, ulong allignedOffset, ulong allignedLength, uint dataBlockLength)
      {
         // Both branches leave plaintext in ProcessedDataBuffer, which callers copy from; the
         // encrypted branch reads stored records into AlignedOriginalDataBuffer, splits them and
         // decrypts.
         if (_encrypted)
         {
            _sparseWriteBuffer.Read(allignedOffset,
                  (uint) allignedLength, dataProcessingContext.AlignedOriginalDataBuffer.Ptr);

            // Reported size is the plaintext size, 8192 bytes per block.
            using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(OperationTypes.O3E_DecryptingData,
               _volumeSnapshot.Device.ParentStorageGroup.ParentSession.SessionHostName,
               (ulong)(dataBlockLength * 8192)))
            {
               O3EDataHelpers.DataBufferToRawDataAndMetadata(dataProcessingContext.DataBlocksBuffer.Ptr,
                  dataProcessingContext.RecordsMetadataBuffer.Ptr
                  , dataProcessingContext.AlignedOriginalDataBuffer.Ptr, dataBlockLength);
               _pipeline.ProcessRecordsForRead(dataProcessingContext.DataBlocksBuffer.Ptr, dataProcessingContext.ProcessedDataBuffer.Ptr
                  , dataProcessingContext.RecordsMetadataBuffer.Ptr, dataBlockLength);
            }
         }
         else
         {
            _sparseWriteBuffer.Read(allignedOffset,
                  (uint)allignedLength, dataProcessingContext.ProcessedDataBuffer.Ptr);
         }
      }

      private void WriteBitmapToFile()
      {
         _volumeSnapshot.UpdateWritableBitmap(_blockWritableBitmap);
      }

      private void UpdateWritableSize()
      {
         // Reports the number of set bitmap entries, i.e. written 8192-byte blocks, not bytes.
         _volumeSnapshot.UpdateWritableSize((ulong)(_blockWritableBitmap?.CountSetBits() ?? 0));
      }

      private void UpdateModifiedTimestamp()
      {
         _volumeSnapshot.UpdateModifiedTimestamp();
      }

      private void UpdateBitmapWithWriteOperation(ulong offset, ulong length)
      {
         _blockWritableBitmapWriter.WriteIopToBitmap(offset, length);
      }
   }
}
