/*
 * Builds a snapshot by sending written data through a snapshot writer and marking each written
 * range in a bitmap with one bit per 8 KiB block. One constructor targets the incremental snapshot
 * file from a blank, and the other targets the full snapshot file from a directory. The bitmap
 * writer is created lazily on first use and can be rebuilt around a bitmap supplied through
 * SetBitmap. FlushWrites flushes and releases the snapshot writer before the base flush, and
 * Dispose releases only the writers that exist.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Logging;
using IBitmap = Replay.Common.Containers.Contracts.Collections.IBitmap;

namespace Replay.Core.Implementation.O3E
{
    internal class O3EVolumeSnapshotBuilder : O3EVolumeSnapshotBuilderBase, IO3EVolumeSnapshotBuilder
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private ISnapshotWriter _snapshotWriter;
        private Lazy<IBitmapWriter> _individualBlockBitmapWriter = null;

        private IBitmap _individualBlockBitmap;
        private bool _disposed;


        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This is not C++, this call is pretty good")]
        public O3EVolumeSnapshotBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EVolumeSnapshotBlank snapshotBlank, IO3EDeviceInternal device, ulong totalCapacityInBytes, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo) : 
            base(volumeSnapshotRegistry, snapshotBlank, device, totalCapacityInBytes, versionInfo)
        {
            // Compute the level 0 bitmap size, which is the ceiling of TotalCapacityInBytes / 8192 bytes, in multiple of 8KiB bytes
            var individualBlockBitmapSizeBytes = ((ulong)Math.Ceiling((double) totalCapacityInBytes/8192) * 8192UL);
            // The bitmap size is rounded up to whole 8 KiB units, so dividing by the block size
            // gives ceil(capacity / 8192) bits. For example, a capacity of 20000 bytes gives 3 *
            // 8192 = 24576 bytes, which is 3 blocks.
            const uint blockSize = 8192;

            var totalBlockCountForIndividualBlockBitmap = individualBlockBitmapSizeBytes / blockSize;

            _individualBlockBitmap = new SparseBitmap(totalBlockCountForIndividualBlockBitmap);

            // The lambda reads the field when Value is first used, so the overridable factory runs
            // at the first write and not during construction.
            _individualBlockBitmapWriter = new Lazy<IBitmapWriter>(() => CreateIndividualBitmapWriter(_individualBlockBitmap, blockSize));

            // This constructor writes into the incremental snapshot file that the base class opens
            // for a snapshot blank.
            _snapshotWriter = CreateSnapshotWriter(IncrementalSnapshotFile, pipelineParameters);
        }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This is not C++, this call is pretty good")]
        public O3EVolumeSnapshotBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EDirectory parentDirectory, IO3EDeviceInternal device, SnapshotIdentifier snapshot, ulong totalCapacityInBytes, bool incomplete, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo) :
            base(volumeSnapshotRegistry, parentDirectory, device, snapshot, totalCapacityInBytes, incomplete, pipelineParameters.EncryptionKeyId, versionInfo)
        {
            // Compute the level 0 bitmap size, which is the ceiling of TotalCapacityInBytes / 8192 bytes, in multiple of 8KiB bytes
            var individualBlockBitmapSizeBytes = ((ulong)Math.Ceiling((double)totalCapacityInBytes / 8192) * 8192UL);
            const uint blockSize = 8192;

            var totalBlockCountForIndividualBlockBitmap = individualBlockBitmapSizeBytes / blockSize;

            _individualBlockBitmap = new SparseBitmap(totalBlockCountForIndividualBlockBitmap);

            _individualBlockBitmapWriter = new Lazy<IBitmapWriter>(() => CreateIndividualBitmapWriter(_individualBlockBitmap, blockSize));

            // This constructor writes into the full snapshot file, unlike the blank-based
            // constructor.
            _snapshotWriter = CreateSnapshotWriter(SnapshotFile, pipelineParameters);
        }

        protected ISnapshotWriter SnapshotWriter
        {
            get { return _snapshotWriter; }
        }

        protected IBitmap IndividualBitmap
        {
            get { return _individualBlockBitmap; }
        }

        protected IBitmapWriter IndividualBitmapWriter
        {
            // Reading this property creates the bitmap writer on first access.
            get { return _individualBlockBitmapWriter.Value; }
        }

        protected override O3EVolumeSnapshotOrigin SnapshotOrigin 
        { 
            get { return O3EVolumeSnapshotOrigin.Normal; } 
        }


        public void Write(IBuffer buffer, ulong offset, ulong length)
        {
            WriteInternal(buffer, offset, length);
        }

        public void Write(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            WriteInternal(buffer, offset, length);
        }

        /// <summary>
        /// Replaces the tracked bitmap, so later writes and GetIndividualBitmap use the supplied
        /// one. The new writer is built directly as a BitmapWriter with 8192-byte blocks and does
        /// not go through CreateIndividualBitmapWriter.
        /// </summary>
        public void SetBitmap(IBitmap bitmap)
        {
            _individualBlockBitmap = bitmap;
            _individualBlockBitmapWriter = new Lazy<IBitmapWriter>(() => new BitmapWriter(_individualBlockBitmap, 8192u));
        }

        protected virtual IBitmapWriter CreateIndividualBitmapWriter(IBitmap bitmap, uint blockSize)
        {
            var writer = new BitmapWriter(bitmap, blockSize);
            return writer;
        }

        protected void WriteInternal(IBuffer buffer, ulong offset, ulong length)
        {
            // The data goes to the snapshot file first, and then the touched blocks are marked in
            // the bitmap.
            _snapshotWriter.Write(buffer, offset, (uint) length); // 'cast' is pretty safe, no 32bit Windows OS will ever serve IOps larger than unsigned max int

            UpdateBitmapsWithWriteOperation(offset, length);
        }

        protected void WriteInternal(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            _snapshotWriter.Write(buffer, offset, (uint) length); // 'cast' is pretty safe, no 32bit Windows OS will ever serve IOps larger than unsigned max int

            UpdateBitmapsWithWriteOperation(offset, length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag keeps a second Dispose call from disposing the writers again.
                if (!_disposed)
                {
                    if (_snapshotWriter != null)
                    {
                        _snapshotWriter.Dispose();
                        _snapshotWriter = null;
                    }

                    // Checking IsValueCreated keeps disposal from creating a bitmap writer that
                    // was never used.
                    if (_individualBlockBitmapWriter.IsValueCreated)
                    {
                        _individualBlockBitmapWriter.Value.Dispose();
                    }

                    _disposed = true;
                }
            }

            // The base class is disposed whether or not this instance had already released its own
            // writers.
            base.Dispose(disposing);
        }

        protected override void FlushWrites()
        {
            if (_snapshotWriter != null)
            {
                _logger.Trace("Disposing snapshot writer");

                // Flushing before disposal lets buffered records reach the file. Setting the field
                // to null stops Dispose from disposing the writer a second time.
                _snapshotWriter.Flush();
                _snapshotWriter.Dispose();
                _snapshotWriter = null;

                _logger.Debug("Snapshot writer has been disposed");
            }

            base.FlushWrites();
        }

        protected override IBitmap GetIndividualBitmap()
        {
            // This returns the current bitmap, which is the one passed to SetBitmap if that method
            // was called.
            return _individualBlockBitmap;
        }

        /// <summary>
        /// Marks every 8 KiB block overlapped by the range from offset to offset plus length as
        /// written.
        /// </summary>
        protected void UpdateBitmapsWithWriteOperation(ulong offset, ulong length)
        {
            // refresh block-based bitmap
            IndividualBitmapWriter.WriteIopToBitmap(offset, length);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Factory method")]
        private static ISnapshotWriter CreateSnapshotWriter(IO3EDataFile snapshotFile, O3ERecordProcessingPipelineParameters pipelineParameters)
        {
            // StartWriting opens the target data file. The resulting stream is wrapped with a
            // record processing pipeline built from the same parameters, which also supply the
            // encryption flag and the device.
            var snapshotWriter = new SnapshotWriter(snapshotFile.StartWriting(),
                new O3ERecordProcessingPipeline(pipelineParameters), pipelineParameters.Encrypt,
                pipelineParameters.Device);

            return snapshotWriter;
        }
    }
}
