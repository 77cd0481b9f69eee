/*
 * Serves snapshot reads that lay earlier writes over the snapshot contents. Each read is widened
 * to whole 8192-byte blocks. The snapshot blocks are read into a pooled context and, when
 * encrypted, run through the record processing pipeline. A bitmap marks written blocks, and if any
 * block in the widened range is marked, the same range is also read from the writable data file.
 * The requested bytes are then assembled block by block, each block coming from the written data
 * or the snapshot data according to its bit.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
	internal sealed class O3EVolumeSnapshotReaderWithPreviousWrites : IO3EVolumeSnapshotReader, IDisposable
	{
		private const UInt32 PhysicalBlockSizeInBytes = 8192;

		private readonly IO3EDataFileReader _writableSnapshotReader;
		private readonly IO3EJustAnotherLayerOfSnapshotDataFileReader _snapshotReader;
		private readonly IO3ERecordProcessingPipeline _pipeline;
		private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
		/// <summary>
		/// Bit i set means block i, counted in 8192-byte units, is taken from the writable data
		/// file instead of the snapshot.
		/// </summary>
		private readonly IBitmap _blockWritableBitmap;
		private readonly bool _encrypted;
		private readonly IEncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter> _contextHolder;

		public O3EVolumeSnapshotReaderWithPreviousWrites(
			IO3EDataFileReader writableSnapshotReader,
			IO3EJustAnotherLayerOfSnapshotDataFileReader snapshotReader,
			IO3ERecordProcessingPipeline pipeline,
			IO3EVolumeSnapshotInternal volumeSnapshot,
			IBitmap blockWritableBitmap)
		{
			_writableSnapshotReader = writableSnapshotReader;
			_snapshotReader = snapshotReader;
			_pipeline = pipeline;
			_volumeSnapshot = volumeSnapshot;
			_blockWritableBitmap = blockWritableBitmap;
			_encrypted = ((IO3EVolumeSnapshot) _volumeSnapshot).Specification.IsEncrypted;
			_contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotWriter>();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "They are disposed")]
		public void Read(IBuffer buffer, UInt64 offset, UInt64 length)
		{
			// Encrypted snapshots are stored with an O3EConstants.BlockSize stride per block, so
			// the file range uses that stride, while plain snapshots use 8192 directly.
			UInt32 physicalBlockSize = _encrypted ? (UInt32) O3EConstants.BlockSize : PhysicalBlockSizeInBytes;
			UInt64 currentStartBlock = offset / PhysicalBlockSizeInBytes;
			// Adds one partial block at each end: offset 10000 and length 5000 give start block 1,
			// count 2 and blockOffset 1808.
			UInt64 currentBlocksCount = length / PhysicalBlockSizeInBytes + 2;

			// Starting position to read must be aligned according to provided offset
			// Alignment allows to load blocks that actually need to be read, but also blocks that were not requested for read, but are necessary to remove encryption
			UInt64 newOffset = currentStartBlock * physicalBlockSize;
			UInt64 blockOffset = offset - currentStartBlock * PhysicalBlockSizeInBytes;

			if (currentBlocksCount > _contextHolder.MaxRecordsPerOperation)
			{
				throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Replay.Core.Implementation.O3E.DR.O3ELocalization.TooMuchRecords, currentBlocksCount, _contextHolder.MaxRecordsPerOperation));
			}

			using (EncryptionDataProcessingContextForSnapshotWriter context = _contextHolder.ObtainDataProcessingContext())
			{
				_snapshotReader.Read(context.AlignedOriginalDataBuffer, newOffset, currentBlocksCount * physicalBlockSize);

				if (_encrypted)
				{
					O3EDataHelpers.DataBufferToRawDataAndMetadata(context.DataBlocksBuffer.Ptr, context.RecordsMetadataBuffer.Ptr, context.AlignedOriginalDataBuffer.Ptr, (UInt32) currentBlocksCount);

					using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(OperationTypes.DataProcessing, ((IO3EStorageGroupInternal)_volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName, currentBlocksCount * PhysicalBlockSizeInBytes))
					{
						_pipeline.ProcessRecordsForRead(context.DataBlocksBuffer.Ptr, context.ProcessedDataBuffer.Ptr, context.RecordsMetadataBuffer.Ptr, (UInt32) currentBlocksCount);
					}
				}

				IBuffer written = null;

				Boolean hasAnythingChanged = false;
				// Stops at the first marked block; the scan includes the padding blocks, so a
				// write in either extra block also triggers the writable read.
				for (UInt64 i = currentStartBlock; i < currentStartBlock + currentBlocksCount; ++i)
				{
					hasAnythingChanged = _blockWritableBitmap.GetAt(i);
					if (hasAnythingChanged)
					{
						break;
					}
				}

				// written stays null when no block is marked, which is harmless because the copy
				// loop only picks it for marked blocks.
				if (hasAnythingChanged)
				{
					written = context.WrittenDataBuffer;
					// The writable file is read at 8192-byte granularity from the start block. As
					// a result, all three source buffers place block i at (i - currentStartBlock)
					// * 8192 and can share blockCurrentOffset.
					_writableSnapshotReader.Read(context.WrittenDataBuffer, currentStartBlock * PhysicalBlockSizeInBytes, currentBlocksCount * PhysicalBlockSizeInBytes);
				}

				UInt64 bytesLeftToRead = length;
				Int32 bufferCurrentOffset = 0;
				UInt64 blockCurrentOffset = blockOffset;
				for (UInt64 i = currentStartBlock; i < currentStartBlock + currentBlocksCount; ++i)
				{
					IBuffer chosenBuffer;
					Boolean hasBeenWritten = _blockWritableBitmap.GetAt(i);
					if (hasBeenWritten)
					{
						chosenBuffer = written;
					}
					else
					{
						if (_encrypted)
						{
							chosenBuffer = context.ProcessedDataBuffer;
						}
						else
						{
							chosenBuffer = context.AlignedOriginalDataBuffer;
						}
					}

					UInt64 bytesRead;
					// The first block contributes only from blockOffset to its end and later
					// blocks up to 8192 bytes, so no copy crosses a block boundary. In the
					// example, block 1 offers 8192 - 1808 = 6384 bytes, which covers all 5000
					// requested.
					if (i == currentStartBlock)
					{
						bytesRead = Math.Min(bytesLeftToRead, PhysicalBlockSizeInBytes - blockOffset);
					}
					else
					{
						bytesRead = Math.Min(bytesLeftToRead, PhysicalBlockSizeInBytes);
					}

					// Blocks past the requested length yield zero bytes and are skipped.
					if (bytesRead != 0)
					{
						O3ENative.MemoryCopy(IntPtr.Add(buffer.Ptr, bufferCurrentOffset), IntPtr.Add(chosenBuffer.Ptr, (Int32)blockCurrentOffset), (UInt32) bytesRead);
						bytesLeftToRead -= bytesRead;
						blockCurrentOffset += bytesRead;
						bufferCurrentOffset = bufferCurrentOffset + (Int32) bytesRead;
					}
				}
			}
		}

		public void Read(IBuffer<byte> buffer, UInt64 offset, UInt64 length)
		{
			using (IBuffer pinned = buffer.Pin(false))
			{
				Read(pinned, offset, length);
			}
		}

		public IBitmap GetAllocatedBlocks() => ((IO3EVolumeSnapshot) _volumeSnapshot).GetAllocatedBlocks();

		public UInt64 GetMaxBlockOffset() => _volumeSnapshot.GetMaxBlockOffset();

		public void Dispose()
		{
			_writableSnapshotReader.Dispose();
			_snapshotReader.Dispose();
			_pipeline.Dispose();
			_contextHolder.Dispose();
		}
	}
}
