using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.O3E
{
    /// <summary>
    /// O3EVolumeSnapshotRawBuilder contains the logic related to finalization of the snapshot.
    /// </summary>
    internal class O3EVolumeSnapshotRawBuilder
         : O3EVolumeSnapshotBuilder,
            IO3EVolumeSnapshotRawBuilder
    {
        private readonly IDvmToO3EMathHelper _mathHelper = new DvmToO3EMathHelper();

        // Data transformation pipeline


        private readonly IO3ERecordProcessingPipeline _decompressionOnlyPipeline;

        private readonly IEncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotReader> _contextHolder;

        private bool _disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="O3EVolumeSnapshotRawBuilder" /> class that is
        ///     going to be used to build new snapshot.
        /// </summary>
        /// <param name="volumeSnapshotRegistry">Volume snapshot registry that is storing the snapshot.</param>
        /// <param name="snapshotBlank">The snapshot blank the builder is being created for.</param>
        /// <param name="device">The device snapshot is stored at.</param>
        /// <param name="totalCapacityInBytes">Total capacity of the volume the snapshot is made of.</param>
        /// <param name="pipelineParameters">Pipeline processing parameters for a single request.</param>
        /// <param name="versionInfo">Version of adapter Core.Implementation is compiled for.</param>
        public O3EVolumeSnapshotRawBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EVolumeSnapshotBlank snapshotBlank, IO3EDeviceInternal device, ulong totalCapacityInBytes, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo)
            : base(volumeSnapshotRegistry, snapshotBlank, device, totalCapacityInBytes, pipelineParameters, versionInfo)
        {
            // A separate decompression-only pipeline is built from the registry's thread limit and
            // this device, not from the caller's pipeline parameters.
            var decompressionPipelineParameters = new O3ERecordProcessingPipelineParameters
                {
                    MaxThreads = VolumeSnapshotRegistry.LowLevelConfiguration.DataProcessingPipelineMaxThreads,
                    Device = device
                };
            _decompressionOnlyPipeline = new O3ERecordProcessingPipeline(decompressionPipelineParameters);

            _contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotReader>();
        }

        public O3EVolumeSnapshotRawBuilder(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, IO3EDirectory parentDirectory, IO3EDeviceInternal device, SnapshotIdentifier snapshot, ulong totalCapacityInBytes, bool incomplete, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo)
            : base(volumeSnapshotRegistry, parentDirectory, device, snapshot, totalCapacityInBytes, incomplete, pipelineParameters, versionInfo)
        {
            // Same setup as the other constructor; the two must be kept in step when either
            // changes.
            var decompressionPipelineParameters = new O3ERecordProcessingPipelineParameters
            {
                MaxThreads = VolumeSnapshotRegistry.LowLevelConfiguration.DataProcessingPipelineMaxThreads,
                Device = device
            };
            _decompressionOnlyPipeline = new O3ERecordProcessingPipeline(decompressionPipelineParameters);
            _contextHolder = new EncryptionDataProcessingContextHolder<EncryptionDataProcessingContextForSnapshotReader>();
        }

        /// <summary>
        ///     Individual snapshot bits. Only represents blocks written by this particular epoch. Most deduplication code cares
        ///     only about it.
        /// </summary>
        public IBitmap IndividualSnapshotBitmap { get { return IndividualBitmap; } }

        /// <summary>
        /// Size of the key.
        /// </summary>
        public uint KeySize { get { return 48; } }

        /// <summary>
        /// Access to the source of the snapshot.
        /// </summary>
        protected override O3EVolumeSnapshotOrigin SnapshotOrigin { get { return O3EVolumeSnapshotOrigin.RAW; } }

        /// <summary>
        /// Starts a write operation to the snapshot. It starts asynchronous transfer of the data, stes up a thread that will
        /// encrypt, decode and compress the blocks being transferred, and after that, if snapshot deduplication is enabled, a 
        /// merge is started.
        /// </summary>
        /// <param name="data">Buffer containing processed records.</param>
        /// <param name="blockOffsets">Offsets of the blocks this operation represents.</param>
        /// <param name="meta">Record Metadata - blank for some snapshots (non-primary epoch ones).</param>
        /// <param name="recordCount">How many records there are in the buffer.</param>
        /// <returns>Task representing the operation completion.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Good-good")]
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Something stupid")]
        public Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount)
        {
            // The loop runs as a long-running task so a large batch does not hold a thread-pool
            // worker; the caller must keep every buffer alive until the task completes.
            var task = Task.Factory.StartNew(
                delegate
                    {
                        // With no data buffer the start address is zero, so a caller passing null
                        // data must also pass zero records or the write reads from address zero.
                        // The managed arrays stay pinned while the records are written from them.
                        IBuffer pinnedData = data == null ? null : data.Pin(false);
                        IBuffer pinnedMeta = meta == null ? null : meta.Pin(false);
                        IntPtr newBlockAddress = data == null
                                                     ? IntPtr.Zero
                                                     : pinnedData.Ptr;
                        // The lengths pointer starts at the metadata's starting offset scaled by
                        // the lookup entry size; with null metadata every record is taken to be
                        // exactly one block.
                        IntPtr newLengthsAddress = meta == null
                                                       ? IntPtr.Zero
                                                       : pinnedMeta.Ptr;

                        using (pinnedData)
                        using (pinnedMeta)
                        using (DiagnosticsMessageProcessor.SendCustomMessage("Writing '{0}' records", recordCount))
                        {
                            for (uint i = 0; i < recordCount; i++)
                            {
                                // Block offsets are read from the same starting index as the
                                // records, so offset i belongs to record i.
                                ulong blockOffset = blockOffsets.Block[(int)(blockOffsets.StartingOffset + i)];

                                // it may sound silly, but decompressed record can be larger than O3EConstants.BlockSize! For all intents and purposes of this routine
                                // it should just be copied as it comes
                                var newRecordLength = (uint)(newLengthsAddress == IntPtr.Zero
                                                                 ? O3EConstants.BlockSize
                                                                 : _mathHelper.ConvertPaddedRecordsLengthInMetadataToLength(
                                                                     new IntPtr(newLengthsAddress.ToInt64() + i * VolumeSnapshotRegistry.LowLevelConfiguration.RecordLookupEntrySize)));

                                // Length is rounded up to whole blocks; a record one byte over one
                                // block takes two blocks.
                                SnapshotWriter.WriteRaw(newBlockAddress.ToNonOwningBuffer((int) newRecordLength),
                                                        blockOffset,
                                                        (uint) (((newRecordLength - 1) / O3EConstants.BlockSize) + 1));

                                // The bitmap range is given in bytes: the start block times the
                                // block size, and the rounded-up block count times the block size.
                                UpdateBitmapsWithWriteOperation(blockOffset * O3EConstants.BlockSize, ((newRecordLength - 1) / O3EConstants.BlockSize + 1) * O3EConstants.BlockSize);
                                // Records are packed back to back in the buffer, so the next one
                                // begins right after this one's unrounded length, not at a block
                                // boundary.
                                newBlockAddress = IntPtr.Add(newBlockAddress, (int) newRecordLength);
                            }
                        }
                    }, TaskCreationOptions.LongRunning);

            return task;
        }

        public Task StartWriteRecordIds(IBuffer<ulong> recordIds, IBuffer<ulong> blockOffsets, uint recordCount)
        {
            throw new NotSupportedException();
        }

        public virtual Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount) where T : struct
        {
            return Task.Factory.StartNew(
                delegate
                {
                    using (DiagnosticsMessageProcessor.SendCustomMessage("Writing keys of '{0}' records", recordCount))
                    {
                        for (uint i = 0; i < recordCount; i++)
                        {
                            // Without a callback the loop reads nothing and writes nothing, so
                            // keys are never stored by this builder.
                            if (cacheMissCallback != null)
                            {
                                var initialBlockOffset = (ulong)blockOffsets.Block[(int)(blockOffsets.StartingOffset + i)];
                                // With no state buffer each record gets the default value of T.
                                T state = recordState != null ? recordState.Block[(int)(recordState.StartingOffset + i)] : default(T);

                                // The callback gets the record's first block offset, its state and
                                // its index within this batch.
                                cacheMissCallback(initialBlockOffset, state, (int)i);
                            }
                        }
                    }
                }, TaskCreationOptions.LongRunning);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag makes a second dispose skip the pipeline and context holder, while the
                // base dispose still runs every time.
                if(!_disposed)
                {
                    _decompressionOnlyPipeline.Dispose();
                    _contextHolder.Dispose();
                    _disposed = true;
                }
            }

            base.Dispose(disposing);
        }

        protected virtual void WriteRawInternal(IntPtr data, ulong blockOffset, uint blockLength)
        {
            // Here the block size is fixed at 8192 bytes, so the byte length is the block count
            // times 8192.
            SnapshotWriter.WriteRaw(data.ToNonOwningBuffer((int)blockLength * 8192), blockOffset, blockLength);

            UpdateBitmapsWithWriteOperation(blockOffset * 8192UL, blockLength * 8192U);
        }

        private void WritePortionOfRawRecords(IntPtr dataPtr, uint contiguousBlockLength, ulong contiguousBlockOffset, uint contiguousBlockOffsetsBufferIndex, bool encrypted)
        {
            // Encrypted data is addressed by the engine block size and plain data by 8192 bytes,
            // so the start of the portion depends on which layout the buffer holds.
            uint blockSize = encrypted ? O3EConstants.BlockSize : 8192U;

            var addrToWrite = IntPtr.Add(dataPtr, (int)(contiguousBlockOffsetsBufferIndex * blockSize));

            WriteRawInternal(addrToWrite, contiguousBlockOffset, contiguousBlockLength);
        }
    }
}
