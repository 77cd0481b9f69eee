/*
 * Serves byte-range reads of a volume snapshot stored in a data file. When the snapshot
 * specification marks it as encrypted, a read is widened to whole 8192-byte parts, the matching
 * records are read from the file, split into raw data and metadata, run through the record
 * processing pipeline, and the requested bytes are copied out of the processed result. Unencrypted
 * snapshots are read straight from the file at the caller's offset and length. Block bitmap and
 * max-offset queries go to the snapshot, and disposal releases the file reader, pipeline and
 * context holder this reader holds.
 */
using System;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal sealed class O3EVolumeSnapshotReader : IO3EVolumeSnapshotReader
    {
        /// <summary>
        /// Size in bytes of one processed data part; offsets and lengths are mapped to record
        /// indexes in units of this size.
        /// </summary>
        private const UInt64 DataPartSize = 8192;

        private readonly Common.O3E.Phantom.Contracts.IO3EDataFileReader _snapshotFileReader;
        private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
        private readonly Common.O3E.Phantom.Contracts.IO3ERecordProcessingPipeline _pipeline;
        private readonly bool _encrypted;

        private readonly IEncryptionDataProcessingContextHolder
            <EncryptionDataProcessingContextForSnapshotReader> _contextHolder;

        public O3EVolumeSnapshotReader(Common.O3E.Phantom.Contracts.IO3EDataFileReader snapshotFileReader,
            IO3EVolumeSnapshotInternal volumeSnapshot, Common.O3E.Phantom.Contracts.IO3ERecordProcessingPipeline
                pipeline)
        {
            _snapshotFileReader = snapshotFileReader;
            _volumeSnapshot = volumeSnapshot;
            _pipeline = pipeline;
            // Read once at construction, so every later read takes the same path.
            _encrypted = _volumeSnapshot.Specification.IsEncrypted;

            _contextHolder = new EncryptionDataProcessingContextHolder
                <EncryptionDataProcessingContextForSnapshotReader>();
        }

        public void Read(IBuffer buffer, UInt64 offset, UInt64 length)
        {
            ReadInternal(buffer, offset, length);
        }

        public void Read(IBuffer<byte> buffer, UInt64 offset, UInt64 length)
        {
            // The typed buffer is pinned only for the call, and the pinned view is disposed once
            // the read returns.
            using (IBuffer normalBuffer = buffer.Pin(false))
            {
                ReadInternal(normalBuffer, offset, length);
            }
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _volumeSnapshot.GetAllocatedBlocks();
        }

        public UInt64 GetMaxBlockOffset()
        {
            return _volumeSnapshot.GetMaxBlockOffset();
        }

        public void Dispose()
        {
            _snapshotFileReader.Dispose();
            _pipeline.Dispose();
            _contextHolder.Dispose();
        }

        private void ReadInternal(IBuffer buffer, UInt64 offset, UInt64 length)
        {
            // Example: offset 10000, length 5000 gives first part 1 (10000 / 8192), recordsCount 0
            // + 1 + 1 = 2, blockAlignedOffset 8192, and delta 1808.
            if (_encrypted)
            {
                //
                // First calculate how many blocks we need to read.
                //
                UInt64 blockAlignedLength = offset / DataPartSize;
                UInt64 recordsCount = length / DataPartSize;

                if (offset % DataPartSize != 0)
                    recordsCount += 1;

                if (length % DataPartSize != 0)
                    recordsCount += 1;

                // Byte offset, in processed data, of the first part read; the same part index is
                // scaled by O3EConstants.BlockSize below, because each record takes that many
                // bytes in the file.
                UInt64 blockAlignedOffset = blockAlignedLength * DataPartSize;

                //
                // Prepare file parameters.
                //
                UInt64 diskOffset = blockAlignedLength * O3EConstants.BlockSize;
                UInt64 diskLength = recordsCount * O3EConstants.BlockSize;

                // Checked before a context is obtained, so the context's fixed-size buffers never
                // get more records than the holder allows.
                if (recordsCount > _contextHolder.MaxRecordsPerOperation)
                    throw new InvalidOperationException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                      O3ELocalization.TooMuchRecords, recordsCount, _contextHolder.MaxRecordsPerOperation));

                using (
                    EncryptionDataProcessingContextForSnapshotReader contextForSnapshotReader =
                        _contextHolder.ObtainDataProcessingContext()
                    )
                {
                    //
                    // Read records.
                    //
                    _snapshotFileReader.Read(contextForSnapshotReader.AlignedOriginalDataBuffer, diskOffset, diskLength);

                    // Splits the records read from the file into separate data and metadata
                    // buffers, which are the inputs the pipeline takes.
                    O3EDataHelpers.DataBufferToRawDataAndMetadata(
                        contextForSnapshotReader.DataBlocksBuffer.Ptr,
                        contextForSnapshotReader.RecordsMetadataBuffer.Ptr,
                        contextForSnapshotReader.AlignedOriginalDataBuffer.Ptr,
                        (UInt32) recordsCount);

                    
                    // The diagnostics message wraps only the pipeline step and reports the
                    // processed size as whole parts, not the requested length.
                    using (var sendMessage = _volumeSnapshot.Device.DiagnosticsMessageProcessor.SendMessage<DataProcessingOperation>(OperationTypes.SnapshotRead,
                        _volumeSnapshot.Device.ParentStorageGroup.ParentSession.SessionHostName, recordsCount*DataPartSize))
                    {
                        _pipeline.ProcessRecordsForRead(contextForSnapshotReader.DataBlocksBuffer.Ptr,
                            contextForSnapshotReader.ProcessedDataBuffer.Ptr,
                            contextForSnapshotReader.RecordsMetadataBuffer.Ptr,
                            (UInt32) recordsCount);
                    }

                    // Position of the requested offset inside the first processed part; it is
                    // below 8192, so the Int32 cast keeps its value.
                    UInt64 delta = offset - blockAlignedOffset;

                    O3ENative.MemoryCopy(buffer.Ptr,
                                         IntPtr.Add(contextForSnapshotReader.ProcessedDataBuffer.Ptr, (Int32) delta),
                                         (UInt32) length);
                }
            }
            else
            {
                // No records or pipeline here: file bytes are returned as stored, at the caller's
                // own offset.
                _snapshotFileReader.Read(buffer, offset, length);
            }
        }
    }
}
