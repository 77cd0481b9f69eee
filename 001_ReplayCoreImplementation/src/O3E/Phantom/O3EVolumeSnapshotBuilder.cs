/*
 * Builds a snapshot with the Replay origin from incoming writes: each Write sends the data to a
 * snapshot writer over the snapshot data file, then marks the 8192-byte blocks it touched in an
 * individual block bitmap. The snapshot writer, the bitmap and the bitmap writer are created
 * lazily on first use, and SetBitmap can swap in a supplied bitmap. FlushWrites detaches the
 * snapshot writer, creating it first if no write arrived, then flushes and disposes it before the
 * base class continues. Most members throw ObjectDisposedException once the builder is disposed.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal class O3EVolumeSnapshotBuilder : O3EVolumeSnapshotBuilderBase, IO3EVolumeSnapshotBuilderInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Set to null by FlushWrites once the writer has been flushed and disposed, so Dispose
        /// checks it for null.
        /// </summary>
        private Lazy<ISnapshotWriter> _snapshotWriter;

        private Lazy<IBitmapWriter> _individualBlockBitmapWriter;

        private Lazy<IBitmap> _individualBlockBitmap;

        private bool _disposed;

        /// <summary>
        /// Overridable factory methods are only captured in lambdas here, so they run on first use
        /// rather than during construction.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This is not C++, this call is pretty good")]
        public O3EVolumeSnapshotBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, O3EVolumeSnapshotRelationsInfo relationsInfo, IO3EDeviceInternal device,            ulong totalCapacityInBytes, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo): base(volumeSnapshotRegistry, relationsInfo, device, totalCapacityInBytes, pipelineParameters.EncryptionKeyId, versionInfo, false)
        {
            // Rounds capacity up to whole 8192-byte blocks, one bitmap entry per block; for 10000
            // bytes, 10000/8192 is about 1.22, ceiling 2, capacity 16384, bitmapSize 2.
            var capacity = (ulong)Math.Ceiling(totalCapacityInBytes / 8192d) * 8192ul;
            ulong bitmapSize = capacity / 8192ul;

            this._individualBlockBitmap = new Lazy<IBitmap>(() => CreateIndividualBitmap(bitmapSize));
            // Reading the bitmap writer also creates the bitmap, because the writer wraps the
            // bitmap's Value.
            this._individualBlockBitmapWriter = new Lazy<IBitmapWriter>(() => CreateIndividualBitmapWriter(this._individualBlockBitmap.Value, 8192u));

            // SnapshotDataFile is read only when the writer is first needed, not in the
            // constructor.
            this._snapshotWriter = new Lazy<ISnapshotWriter>(() => CreateSnapshotWriter(this.SnapshotDataFile, pipelineParameters));
        }

        protected ISnapshotWriter SnapshotWriter
        {
            get
            {
                return this._snapshotWriter.Value;
            }
        }

        protected IBitmap IndividualBitmap
        {
            get
            {
                return this._individualBlockBitmap.Value;
            }
        }

        protected override IBitmapWriter IndividualBitmapWriter
        {
            get
            {
                return this._individualBlockBitmapWriter.Value;
            }
        }

        protected override Contracts.O3E.Phantom.SnapshotMetadata.O3EVolumeSnapshotOrigin SnapshotOrigin
        {
            get
            {
                return Contracts.O3E.Phantom.SnapshotMetadata.O3EVolumeSnapshotOrigin.Replay;
            }
        }

        public void Write(IBuffer buffer, ulong offset, ulong length)
        {
            this.CheckDisposed();
            this.WriteInternal(buffer, offset, length);
        }

        public void Write(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            this.CheckDisposed();
            this.WriteInternal(buffer, offset, length);
        }

        /// <summary>
        /// Replaces both lazies, so later writes mark the supplied bitmap; this writer is built
        /// directly with the 8192-byte block size and does not go through
        /// CreateIndividualBitmapWriter.
        /// </summary>
        public void SetBitmap(IBitmap bitmap)
        {
            this.CheckDisposed();
            _individualBlockBitmap = new Lazy<IBitmap>(() => bitmap);
            _individualBlockBitmapWriter = new Lazy<IBitmapWriter>(() => new BitmapWriter(this._individualBlockBitmap.Value, 8192u));
        }

        protected virtual IBitmapWriter CreateIndividualBitmapWriter(IBitmap bitmap, uint blockSize)
        {
            this.CheckDisposed();
            var result = new BitmapWriter(bitmap, blockSize);
            return result;
        }

        protected void WriteInternal(IBuffer buffer, ulong offset, ulong length)
        {
            this.CheckDisposed();
            // Data is written before the bitmap is updated, so if the write throws, no blocks are
            // marked for it.
            this.SnapshotWriter.Write(buffer, offset, (uint)length);
            this.UpdateBitmapsWithWriteOperation(offset, length);            
        }

        protected void WriteInternal(IBuffer<byte> buffer, ulong offset, ulong length)
        {
            this.CheckDisposed();
            this.SnapshotWriter.Write(buffer, offset, (uint)length);
            this.UpdateBitmapsWithWriteOperation(offset, length);            
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        protected override void Dispose(bool disposing)
        {
            // Only the managed path disposes the writers; base.Dispose runs in both cases.
            if (disposing)
            {
                if (!this._disposed)
                {
                    try
                    {
                        if (this._snapshotWriter != null)
                        {
                            // Disposes the writer only if it was created, so disposal never
                            // creates a writer just to close it.
                            if (this._snapshotWriter.IsValueCreated && this._snapshotWriter.Value != null)
                            {
                                this._snapshotWriter.Value.Dispose();
                            }
                        }

                        if (this._individualBlockBitmapWriter.IsValueCreated && this._individualBlockBitmap.Value != null)
                        {
                            this._individualBlockBitmapWriter.Value.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException(e, "Dispose of builder failed.");
                    }

                    this._disposed = true;
                }
            }

            base.Dispose(disposing);
        }

        protected override void FlushWrites()
        {
            this.CheckDisposed();

            // Swaps the field to null and returns the previous Lazy, so this writer is not
            // disposed a second time in Dispose.
            var writer = Interlocked.CompareExchange(ref _snapshotWriter, null, _snapshotWriter);
            if (writer != null && !writer.IsValueCreated)
            {
                // Reading Value in this log call creates the writer, so the check below flushes
                // and disposes even a writer that never received data.
                _logger.Info("Force creating snapshot writer for scid {0}", writer.Value.SnapshotFileScid);
            }
            if (writer != null && writer.IsValueCreated)
            {
                _logger.Trace("Disposing snapshot writer");
                writer.Value.Flush();
                writer.Value.Dispose();
                _logger.Debug("Snapshot writer has been disposed");
            }

            base.FlushWrites();
        }

        /// <summary>
        /// Creates the bitmap through CreateIndividualBitmap on first call unless SetBitmap
        /// supplied one.
        /// </summary>
        protected override IBitmap GetIndividualBitmap()
        {
            this.CheckDisposed();
            return this._individualBlockBitmap.Value;
        }

        /// <summary>
        /// Subclasses can override this to supply another bitmap; the default is a SparseBitmap
        /// with one entry per 8192-byte block.
        /// </summary>
        protected virtual IBitmap CreateIndividualBitmap(ulong bitmapSize)
        {
            this.CheckDisposed();
            return new SparseBitmap(bitmapSize);
        }

        protected void UpdateBitmapsWithWriteOperation(ulong offset, ulong length)
        {
            this.CheckDisposed();
            // The first call creates the bitmap writer, and the bitmap with it, if they do not
            // exist yet.
            this._individualBlockBitmapWriter.Value.WriteIopToBitmap(offset, length);
        }

        private void CheckDisposed()
        {
            if (this._disposed)
            {
                // The stack trace is logged before throwing, to record which caller used the
                // disposed builder.
                var trace = new StackTrace();
                _logger.Error("Access to disposed snapshot builder was detected. Stack trace: {0}.", trace.ToString());
                throw new ObjectDisposedException("VolumeSnapshotBuilder");
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Factory method")]
        private static ISnapshotWriter CreateSnapshotWriter(IO3EDataFile snapshotFile, O3ERecordProcessingPipelineParameters pipelineParameters)
        {
            // Starts writing to the snapshot data file and pairs it with a new record processing
            // pipeline; the encryption flag and device come from the same parameters.
            var result = new SnapshotWriter(snapshotFile.StartWriting(), new O3ERecordProcessingPipeline(pipelineParameters),
                pipelineParameters.Encrypt, pipelineParameters.Device);
            return result;
        }
    }
}
