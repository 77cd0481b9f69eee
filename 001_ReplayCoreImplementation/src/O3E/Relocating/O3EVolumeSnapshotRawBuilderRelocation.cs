/*
 * Builds a relocated volume snapshot from raw block writes, limiting concurrent writes to the
 * snapshot writer with a semaphore and tracking written ranges in a bitmap writer that caches on
 * disk. When that bitmap writer reaches its flush threshold, it calls back here, and the callback
 * takes every write slot so the snapshot writer is flushed only while no write is running. After
 * the snapshot is created, the bitmap writer is disposed and its cache file, named from the
 * snapshot name and previous epoch, is deleted.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Relocating
{
    /// <summary>
    /// Base-class overrides select relocation behaviour: existing files are reused and kept on
    /// dispose, and the result is marked as created and relocated.
    /// </summary>
    internal class O3EVolumeSnapshotRawBuilderRelocation : O3EVolumeSnapshotRawBuilder, IO3EVolumeSnapshotRawBuilderRelocation
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Flushes and disposal take all of these slots at once, so reaching the full count means
        /// no write is in flight.
        /// </summary>
        private const int AbsoluteMaxWrites = 16;                       // Number of writes alowed to be in parallel

        private readonly uint _previousEpochNumber;                     // Number of previous epoch

        private bool _disposed;                                         // Object is disposed

        /// <summary>
        /// Keeps a flush and disposal from both draining the semaphore at the same time, since each
        /// takes slots one at a time.
        /// </summary>
        private readonly object _flushLock = new object();              // Lock that is used when data is flushed

        private readonly SemaphoreSlim _writeSemaphore =                // Used to control the concurrent writing
            new SemaphoreSlim(AbsoluteMaxWrites, AbsoluteMaxWrites); 

        public O3EVolumeSnapshotRawBuilderRelocation(
            IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            IO3EVolumeSnapshotBlank            snapshotBlank,
            IO3EDeviceInternal                 device,
            uint                               previousEpochNumber,
            ulong                              totalCapacityInBytes,
            O3ERecordProcessingPipelineParameters pipelineParameters,
            O3EVersionInfo                     versionInfo)
            : base(volumeSnapshotRegistry, snapshotBlank, device, totalCapacityInBytes, pipelineParameters, versionInfo)
        {
            _previousEpochNumber = previousEpochNumber;
        }

        /// <summary>
        /// This overload leaves _previousEpochNumber at 0, so its bitmap cache file name ends in
        /// "#0".
        /// </summary>
        public O3EVolumeSnapshotRawBuilderRelocation(
            IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry,
            IO3EDirectory                      parentDirectory,
            IO3EDeviceInternal                 device,
            SnapshotIdentifier                 snapshot,
            ulong                              totalCapacityInBytes,
            bool                               incomplete,
            O3ERecordProcessingPipelineParameters pipelineParameters,
            O3EVersionInfo                     versionInfo)
            : base(volumeSnapshotRegistry, 
                   parentDirectory, 
                   device, 
                   snapshot, 
                   totalCapacityInBytes, 
                   incomplete, 
                   pipelineParameters,
                   versionInfo)
        {
            // DO NOTHING
        }

    /*** Property Handling ***/
    #region Properties    
        protected override bool DeleteLeftoverFilesOnDispose => false;

        protected override bool ReuseExistingFiles => true;

        protected override O3EVolumeSnapshotCreationState CreationState => O3EVolumeSnapshotCreationState.Created;

        protected override string CreationOfSnapshotIsInProgressMarkerName => "renegade";

        protected override O3EVolumeSnapshotOrigin SnapshotOrigin => O3EVolumeSnapshotOrigin.Relocated;
    #endregion Properties

        /// <summary>
        /// Sets created and modified to the same UTC instant, dropping the original offset.
        /// </summary>
        public void ExplicitlySetCreationTime(DateTimeOffset creationTime)
        {
            Specification.Created  = creationTime.UtcDateTime;
            Specification.Modified = creationTime.UtcDateTime;
        }

        /// <summary>
        /// The cache file path is rebuilt the same way in CreateSnapshotAndAddToStorage, so both
        /// must keep using MakeBitmapSpecificationName for the file to be found and deleted.
        /// </summary>
        protected override IBitmapWriter CreateIndividualBitmapWriter(IBitmap bitmap, uint blockSize)
        {
            string cachePath = VolumeSnapshotRegistry.LowLevelConfiguration.RelocationIndividualBitmapCachePath;
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }

            string fileName = Path.Combine(cachePath, MakeBitmapSpecificationName());
            long flushThreshold = VolumeSnapshotRegistry.LowLevelConfiguration.RelocationFlushAfterBytes;

            // Once RelocationFlushAfterBytes of data is reached, the writer calls
            // BeforeDataFlushHandler.
            BitmapWriterWithOnDiskCaching bitmapWriter = 
                new BitmapWriterWithOnDiskCaching(
                    bitmap, blockSize, fileName, flushThreshold,
                    BeforeDataFlushHandler);
            return bitmapWriter;
        }

        [SuppressMessage(
            "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This should not throw")]
        protected override IO3EVolumeSnapshot CreateSnapshotAndAddToStorage()
        {            
            IO3EVolumeSnapshotInternal createdSnapshot = 
                (IO3EVolumeSnapshotInternal)base.CreateSnapshotAndAddToStorage();

            // Disposed only after the base call returns, so any bitmap data it still holds is
            // available while the snapshot is created.
            IndividualBitmapWriter.Dispose();

            string fileName = Path.Combine(
                VolumeSnapshotRegistry.LowLevelConfiguration.RelocationIndividualBitmapCachePath,
                MakeBitmapSpecificationName());

            // Failing to delete the file is only logged, so snapshot creation still succeeds and
            // the file may stay in the cache directory.
            if (File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Failed to delete bitmap cache file '{0}'", fileName);
                }
            }

            return createdSnapshot;
        }

        /// <summary>
        /// Each block is treated as 8192 bytes. For example, blockOffset 3 and blockLength 2 give a
        /// 16384-byte buffer and a bitmap update at byte offset 24576 with length 16384.
        /// </summary>
        protected override void WriteRawInternal(IntPtr data, ulong blockOffset, uint blockLength)
        {
            // Blocks here while a flush or disposal holds all slots.
            AllocateSlot();
            try
            {
                SnapshotWriter.WriteRaw(data.ToNonOwningBuffer((int)blockLength * 8192), blockOffset, blockLength);
            }
            finally
            {
                RealeseSlot();
            }

            // Runs after the slot is released and only if WriteRaw did not throw, so failed writes
            // are not marked in the bitmaps.
            UpdateBitmapsWithWriteOperation(blockOffset * 8192, blockLength * 8192);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls skip the slot draining and go straight to the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                lock (_flushLock) // Ensure that all allocated slots are used
                {
                    // Waits for every running write and any flush to finish before the semaphore
                    // is disposed. These slots are not given back.
                    AllocateSlot(AbsoluteMaxWrites);
                }
                _writeSemaphore.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Taking all AbsoluteMaxWrites slots stops new writes and waits for running ones, so
        /// SnapshotWriter.Flush sees no concurrent WriteRaw. The slots are released even if the
        /// flush throws.
        /// </summary>
        private void BeforeDataFlushHandler(long doneBeforeFlush)
        {
            lock (_flushLock) // Ensure that all allocated slots are used
            {
                int awaitedSlots = AllocateSlot(AbsoluteMaxWrites);
                try
                {
                    SnapshotWriter.Flush();
                }
                finally
                {
                    RealeseSlot(awaitedSlots);
                }

                _logger.Debug("Flushed intermediate state of snapshot '{0}', done before flush '{1}' bytes",
                    Specification.Name,
                    doneBeforeFlush);
            }
        }

        /// <summary>
        /// For example, a snapshot named "vol" with previous epoch 7 gives "vol#7".
        /// </summary>
        private string MakeBitmapSpecificationName()
        {
            return Specification.Name + "#" + _previousEpochNumber;
        }

        /// <summary>
        /// Acquires slots one by one and returns count so the caller can release the same number.
        /// </summary>
        private int AllocateSlot(int count = 1)
        {
            for (int x = 0; x < count; x++)
            {
                _writeSemaphore.Wait();
            }
            return count;
        }

        private void RealeseSlot(int count = 1)
        {
            for (int x = 0; x < count; x++)
            {
                _writeSemaphore.Release();
            }
        }
    }
}
