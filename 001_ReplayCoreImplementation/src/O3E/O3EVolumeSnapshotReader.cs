/*
 * Serves reads of a volume snapshot. An unencrypted snapshot is read straight from the snapshot
 * file reader into the caller's buffer. An encrypted snapshot first has the range widened to whole
 * 8192-byte blocks. The raw blocks are then read into a pooled context, passed through the record
 * processing pipeline, and the requested slice is copied out of the processed data.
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
	internal sealed class O3EVolumeSnapshotReader : IO3EVolumeSnapshotReader, IDisposable
	{
		private const UInt32 PhysicalBlockSizeInBytes = 8192;

		private readonly IO3EJustAnotherLayerOfSnapshotDataFileReader _snapshotFileReader;
		private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
		private readonly IO3ERecordProcessingPipeline _pipeline;
		private readonly bool _encrypted;

		private readonly IEncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotReader> _contextHolder;

		public O3EVolumeSnapshotReader(IO3EJustAnotherLayerOfSnapshotDataFileReader snapshotFileReader, IO3EVolumeSnapshotInternal volumeSnapshot, IO3ERecordProcessingPipeline pipeline)
		{
			_snapshotFileReader = snapshotFileReader;
			_volumeSnapshot = volumeSnapshot;
			_pipeline = pipeline;
			_encrypted = ((IO3EVolumeSnapshot) _volumeSnapshot).Specification.IsEncrypted;
			_contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotReader>();
		}

		public void Read(IBuffer buffer, UInt64 offset, UInt64 length)
		{
			ReadInternal(buffer, offset, length);
		}

		public void Read(IBuffer<byte> buffer, UInt64 offset, UInt64 length)
		{
			// ReadInternal works on an untyped IBuffer with a raw pointer, so the typed buffer is
			// converted through Pin and released as soon as the read returns.
			using (IBuffer pinned = buffer.Pin(false))
			{
				ReadInternal(pinned, offset, length);
			}
		}

		public IBitmap GetAllocatedBlocks() => ((IO3EVolumeSnapshot) _volumeSnapshot).GetAllocatedBlocks();

		public UInt64 GetMaxBlockOffset() => _volumeSnapshot.GetMaxBlockOffset();

		/// <summary>
		/// Disposes the file reader and pipeline passed to the constructor, so this reader owns
		/// them and they must not be used after it is disposed.
		/// </summary>
		public void Dispose()
		{
			_snapshotFileReader.Dispose();
			_pipeline.Dispose();
			_contextHolder.Dispose();
		}

		private void ReadInternal(IBuffer buffer, UInt64 offset, UInt64 length)
		{
			if (_encrypted)
			{
				UInt64 currentStartBlock = offset / PhysicalBlockSizeInBytes;
				// Two extra blocks cover a partial block at each end: offset 10000 and length 5000
				// give start block 1 and count 0 + 2 = 2, spanning bytes 8192 to 24575.
				UInt64 currentBlocksCount = length / PhysicalBlockSizeInBytes + 2;

				UInt64 newOffset = currentStartBlock * PhysicalBlockSizeInBytes;
				// The encrypted file is addressed with an O3EConstants.BlockSize stride per block,
				// so the raw position and length use that stride rather than 8192.
				UInt64 rawOffset = currentStartBlock * O3EConstants.BlockSize;
				UInt64 rawLength = currentBlocksCount * O3EConstants.BlockSize;

				// Requests needing more records than the context buffers hold are rejected before
				// anything is read.
				if (currentBlocksCount > _contextHolder.MaxRecordsPerOperation)
				{
					throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Replay.Core.Implementation.O3E.DR.O3ELocalization.TooMuchRecords, currentBlocksCount, _contextHolder.MaxRecordsPerOperation));
				}

				using (EncryptionDataProcessingContextForSnapshotReader context = _contextHolder.ObtainDataProcessingContext())
				{
					_snapshotFileReader.Read(context.AlignedOriginalDataBuffer, rawOffset, rawLength);

					O3EDataHelpers.DataBufferToRawDataAndMetadata(context.DataBlocksBuffer.Ptr, context.RecordsMetadataBuffer.Ptr, context.AlignedOriginalDataBuffer.Ptr, (UInt32) currentBlocksCount);

					using (_volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(OperationTypes.DataProcessing, ((IO3EStorageGroupInternal)_volumeSnapshot.Device.ParentStorageGroup).ParentSession.SessionHostName, currentBlocksCount * PhysicalBlockSizeInBytes))
					{
						_pipeline.ProcessRecordsForRead(context.DataBlocksBuffer.Ptr, context.ProcessedDataBuffer.Ptr, context.RecordsMetadataBuffer.Ptr, (UInt32) currentBlocksCount);
					}

					// This is offset modulo 8192, so it always fits the int cast; with offset
					// 10000 it is 1808, and the copy takes 5000 bytes starting there in the
					// processed buffer.
					UInt64 blockOffset = offset - newOffset;

                    O3ENative.MemoryCopy(buffer.Ptr, IntPtr.Add(context.ProcessedDataBuffer.Ptr, (int) blockOffset), (UInt32) length);
				}
			}
			else
			{
				_snapshotFileReader.Read(buffer, offset, length);
			}
		}
	}
}
