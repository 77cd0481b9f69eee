/*
 * Specializes the raw volume snapshot builder for migration. Snapshots it builds are marked as
 * imported, and their individual bitmap is cached on disk in a migration cache directory; that
 * cache file is deleted once the snapshot has been added to storage. Raw writes and intermediate
 * flushes are coordinated through a 16-slot semaphore. Each write holds one slot, while a flush
 * triggered by the bitmap writer, and final disposal, take all 16 slots, so no write is in flight
 * while the snapshot writer flushes or is torn down. The flush lock keeps those two full drains
 * from interleaving.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// See docs of <code>O3EVolumeSnapshotRawBuilder</code> for more details.
    /// </summary>
    internal class O3EVolumeSnapshotRawBuilderMigration : O3EVolumeSnapshotRawBuilder,
        IO3EVolumeSnapshotRawBuilderMigration
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Number of semaphore slots. It caps concurrent WriteRawInternal calls at 16 and is also
        /// the count that a flush or Dispose must acquire to exclude every writer.
        /// </summary>
        private const int AbsoluteMaxWrites = 16;

        /// <summary>
        /// Epoch number appended to the snapshot name to form the bitmap cache file name.
        /// </summary>
        private readonly uint _previousEpochNumber;

        private bool _disposed = false;

        /// <summary>
        /// Serializes the full-drain acquisitions. Without it, two drainers could each hold part of
        /// the 16 slots and wait on each other forever.
        /// </summary>
        private readonly object _flushLock = new object();

        private readonly SemaphoreSlim _writeSemaphore = new SemaphoreSlim(AbsoluteMaxWrites,
                                                                           AbsoluteMaxWrites);

        public O3EVolumeSnapshotRawBuilderMigration(
            IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            O3EVolumeSnapshotRelationsInfo relationsInfo, IO3EDeviceInternal device, uint previousEpochNumber,
            ulong totalCapacityInBytes, O3ERecordProcessingPipelineParameters pipelineParameters,
            O3EVersionInfo versionInfo)
            : base(
                volumeSnapshotRegistry, relationsInfo, device, totalCapacityInBytes, pipelineParameters, versionInfo)
        {
            _previousEpochNumber = previousEpochNumber;
        }

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        protected override O3EVolumeSnapshotCreationState CreationState => O3EVolumeSnapshotCreationState.Failure;

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        protected override string CreationOfSnapshotIsInProgressMarkerName => "renegade";

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        protected override O3EVolumeSnapshotOrigin SnapshotOrigin => O3EVolumeSnapshotOrigin.Imported;

        /// <inheritdoc />
        public void ExplicitlySetCreationTime(DateTimeOffset creationTime)
        {
            // Both timestamps get the same UTC instant, so 12:00 at offset +02:00 is stored as
            // 10:00 UTC.
            Specification.Created = creationTime.UtcDateTime;
            Specification.Modified = creationTime.UtcDateTime;
        }

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        protected override IBitmapWriter CreateIndividualBitmapWriter(IBitmap bitmap, uint blockSize)
        {
            string bitmapCachePath = VolumeSnapshotRegistry.LowLevelConfiguration.MigrationIndividualBitmapCachePath;

            // The cache directory is created on demand; CreateDirectory also creates any missing
            // parent directories.
            if (!Directory.Exists(bitmapCachePath))
            {
                Directory.CreateDirectory(bitmapCachePath);
            }

            // This path must match the one rebuilt in CreateSnapshotAndAddToStorage, which uses
            // the same name to delete the cache file afterwards.
            string specificationName = Path.Combine(bitmapCachePath, MakeBitmapSpecificationName());
            long flushAfterBytes = VolumeSnapshotRegistry.LowLevelConfiguration.MigrationFlushAfterBytes;
            // BeforeDataFlushHandler is passed as the writer's pre-flush callback, together with
            // the configured flush threshold in bytes.
            var writer = new BitmapWriterWithOnDiskCaching(bitmap, blockSize, specificationName, flushAfterBytes,
                                                           BeforeDataFlushHandler);

            return writer;
        }

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "This should not throw")]
        protected override IO3EVolumeSnapshot CreateSnapshotAndAddToStorage()
        {
            // The base class creates and registers the snapshot first. Only after that is the
            // cached bitmap writer disposed and its file removed.
            IO3EVolumeSnapshotInternal legacySnapshot = (IO3EVolumeSnapshotInternal) base.CreateSnapshotAndAddToStorage();

            // free the on-disk cached bitmap writer created in CreateIndividualBitmapWriter() once the snapshot has been created
            ((IDisposable) IndividualBitmapWriter).Dispose();

            string fullyQualifiedBitmapSpecificationName = Path.Combine(
                VolumeSnapshotRegistry.LowLevelConfiguration.MigrationIndividualBitmapCachePath,
                MakeBitmapSpecificationName());

            // A failed delete is logged and swallowed, so a leftover cache file does not fail a
            // snapshot that was otherwise created.
            if (File.Exists(fullyQualifiedBitmapSpecificationName))
            {
                try
                {
                    File.Delete(fullyQualifiedBitmapSpecificationName);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Failed to delete bitmap cache file '{0}'",
                                           fullyQualifiedBitmapSpecificationName);
                }
            }

            return legacySnapshot;
        }

        /// <see cref="O3EVolumeSnapshotRawBuilder" />
        protected override void WriteRawInternal(IntPtr data, ulong blockOffset, uint blockLength)
        {
            // Each write holds one of the 16 slots. A flush, which needs all of them, waits until
            // this slot is released in the finally block.
            AllocateSlot();
            try
            {
                // Offsets and lengths are counted in 8192-byte blocks. For example, blockOffset 3
                // with blockLength 2 wraps 16384 bytes of data here and marks bytes 24576 to 40959
                // in the bitmaps below.
                SnapshotWriter.WriteRaw(data.ToNonOwningBuffer(((int) blockLength) * 8192), blockOffset,
                                        blockLength);
            }
            finally
            {
                RealeseSlot();
            }
            // The bitmap update runs after the slot has been released, so it is not covered by the
            // flush exclusion.
            UpdateBitmapsWithWriteOperation(blockOffset * 8192, blockLength * 8192);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls skip the drain. A second drain would block
            // forever, because the slots taken here are never given back.
            if (!_disposed)
            {
                _disposed = true;

                lock (_flushLock)
                {
                    // Waits for every in-flight write and flush to finish before the semaphore is
                    // disposed.
                    AllocateSlot(AbsoluteMaxWrites);
                }

                _writeSemaphore?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void BeforeDataFlushHandler(long doneBeforeFlush)
        {
            lock (_flushLock)
            {
                // Taking all slots blocks new writes and waits for current ones, so
                // SnapshotWriter.Flush runs with no concurrent WriteRaw. The finally block returns
                // every slot even if the flush throws.
                int allocated = AllocateSlot(AbsoluteMaxWrites);
                try
                {
                    SnapshotWriter.Flush();
                }
                finally
                {
                    RealeseSlot(allocated);
                }

                _logger.Debug("Flushed intermediate state of snapshot '{0}', done before flush '{1}' bytes",
                              Specification.Name, doneBeforeFlush);
            }
        }

        private string MakeBitmapSpecificationName()
        {
            // For example, a snapshot named 'vol1' with previous epoch 7 gives 'vol1#7'.
            return $"{Specification.Name}#{_previousEpochNumber}";
        }

        /// <summary>
        /// Allocates a slot for write operation
        /// </summary>
        /// <returns> Number of allocated slots </returns>
        private int AllocateSlot(int count = 1)
        {
            // Slots are taken one at a time, blocking on each until it is free, and the requested
            // count is returned so the caller can release the same number.
            for (int attempt = 0; attempt < count; attempt++)
            {
                _writeSemaphore.Wait();
            }
            return count;
        }

        /// <summary>
        /// Releases a slot after write operation
        /// </summary>
        private void RealeseSlot(int count = 1)
        {
            for (int attempt = 0; attempt < count; attempt++)
            {
                _writeSemaphore.Release();
            }
        }
    }
}
