/*
 * Copies a volume image's allocated blocks into a target repository's snapshot builder using a
 * three-stage pipeline. A generator task packs (block, record) id pairs from the mount into pooled
 * buffers and posts them to a bounded read queue. A reader task fills each buffer's data by
 * reading raw records, then passes it to a bounded write queue. The calling thread drains the
 * write queue with parallel writers, reporting progress and periodic flush totals. Any stage that
 * fails completes its queue and cancels one shared linked token, so the other stages stop.
 * Afterwards, entries still in either queue are disposed.
 */
namespace Replay.Core.Implementation.O3E.Relocating
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Implementation.Utilities;
    using Replay.Core.Contracts.Buffers;
    using Replay.Core.Contracts.O3E;
    using Replay.Core.Contracts.O3E.Relocating;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
    using Replay.Core.Implementation.Replication.VolumeImage;
    using Replay.Logging;

    /// <summary>
    /// Relocates one volume image. The mount and the snapshot builder are created lazily, so
    /// neither is opened until migration or a property first needs it.
    /// </summary>
    class VolumeImageRelocator : VolumeImageRelocatorBase
    {
        /// <summary>
        /// One batch moving through the pipeline. Its four buffers come from the buffer service,
        /// all requested with the VolumeImageIndexRebuilder type. EntriesInBuffer counts how many
        /// slots are filled. Whichever stage currently holds the entry must dispose it.
        /// </summary>
        private sealed class QueueEntry : IDisposable
        {
            public QueueEntry(IBufferService bufferService)
            {
                this.DataBuffer = bufferService.GetRecordDataBuffer(typeof(VolumeImageIndexRebuilder));
                this.RecordMetadataBuffer = bufferService.GetRecordMetadataBuffer(typeof(VolumeImageIndexRebuilder));
                this.RecordBuffer = bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
                this.BlockBuffer = bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
            }

            public IBuffer<byte> DataBuffer { get; private set; }

            public IBuffer<Core.Contracts.DedupeVolumeManager.RecordMetadata> RecordMetadataBuffer { get; private set; }

            /// <summary>
            /// Filled with the second item of each index pair, and used as the record ids when
            /// reading.
            /// </summary>
            public IBuffer<ulong> RecordBuffer { get; private set; }

            /// <summary>
            /// Filled with the first item of each index pair, and used as the block ids when
            /// writing.
            /// </summary>
            public IBuffer<ulong> BlockBuffer { get; private set; }

            public uint EntriesInBuffer { get; set; }

            /// <summary>
            /// Each buffer is nulled after disposal, so a second Dispose call does nothing more.
            /// </summary>
            public void Dispose()
            {
                if (this.DataBuffer != null)
                {
                    this.DataBuffer.Dispose();
                    this.DataBuffer = null;
                }

                if (this.RecordMetadataBuffer != null)
                {
                    this.RecordMetadataBuffer.Dispose();
                    this.RecordMetadataBuffer = null;
                }

                if (this.RecordBuffer != null)
                {
                    this.RecordBuffer.Dispose();
                    this.RecordBuffer = null;
                }

                if (this.BlockBuffer != null)
                {
                    this.BlockBuffer.Dispose();
                    this.BlockBuffer = null;
                }
            }
        }
        
        /// <summary>
        /// Capacity of both queues. A producer blocks once 64 entries are waiting, which caps how
        /// many buffer sets are in flight.
        /// </summary>
        private const uint MaxWriteQueueLength = 64;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Uses the full raw mount when migrateIncrementalAsBase is set, otherwise the regular raw
        /// mount. The mount is opened on first access.
        /// </summary>
        private readonly Lazy<IVolumeImageReadOnlyRawMount> _volumeImageMount;
        private readonly Lazy<IO3EVolumeSnapshotRawBuilderRelocation> _volumeSnapshotBuilder;
        private bool _disposed;

        public VolumeImageRelocator(
            Action<uint> dataWrittenCallback,
            Action<ulong> progress,
            AgentAssociation agentAssociation,
            IO3ERepository repository,
            IVolumeImage volumeImage,
            Func<IO3EVolumeSnapshotRawBuilderRelocation> volumeSnapshotBuilderCreationCallback,
            IBufferService bufferService,
            IVolumeImageFactory volumeImageFactory,
            IRecoveryPointsStorage recoveryPointsStorage,
            bool migrateIncrementalAsBase,
            uint reassignedEpoch,
            uint reassignedPreviousEpoch)
            : base(
                dataWrittenCallback,
                progress,
                agentAssociation,
                repository,
                bufferService,
                volumeImageFactory,
                recoveryPointsStorage,
                migrateIncrementalAsBase,
                reassignedEpoch,
                reassignedPreviousEpoch)
        {
            _volumeImageMount = new Lazy<IVolumeImageReadOnlyRawMount>(
                migrateIncrementalAsBase ?
                    new Func<IVolumeImageReadOnlyRawMount>(() => volumeImage.MountReadOnlyFullRaw()) :
                    new Func<IVolumeImageReadOnlyRawMount>(() => volumeImage.MountReadOnlyRaw()));
            _volumeSnapshotBuilder = new Lazy<IO3EVolumeSnapshotRawBuilderRelocation>(volumeSnapshotBuilderCreationCallback);
        }

        public override IO3EVolumeSnapshotRawBuilderRelocation VolumeSnapshotBuilder
        {
            get { return _volumeSnapshotBuilder.Value; }
        }

        /// <summary>
        /// Reading this property forces the mount to be opened.
        /// </summary>
        public override IVolumeImage OriginalVolumeImage
        {
            get { return _volumeImageMount.Value.VolumeImage; }
        }

        protected override IVolumeImageMount VolumeImageMount
        {
            get { return _volumeImageMount.Value; }
        }

        protected override void MigrateData(Action<uint> dataFlushedCallback, CancellationToken cancellationToken, Action<ulong> progress)
        {
            MigrateDataInternal(_volumeImageMount.Value, VolumeSnapshotBuilder, cancellationToken, dataFlushedCallback, progress);
        }

        /// <summary>
        /// Only lazies whose values already exist are disposed, so disposing an unused relocator
        /// opens nothing. The _disposed flag makes repeat calls no-ops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!this._disposed)
                {
                    if (this._volumeImageMount.IsValueCreated)
                    {
                        this._volumeImageMount.Value.Dispose();
                    }
                  
                    if (this._volumeSnapshotBuilder.IsValueCreated)
                    {
                        this._volumeSnapshotBuilder.Value.Dispose();
                    }

                    this._disposed = true;
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Task dispose may be harmful")]
        private void MigrateDataInternal(IVolumeImageReadOnlyRawMount rawMount, IO3EVolumeSnapshotRawBuilder rawBuilder, CancellationToken cancellationToken, Action<uint> dataFlushedCallback, Action<ulong> progress)
        {
            // A linked source lets any stage cancel the whole pipeline without touching the
            // caller's token, while cancellation by the caller still reaches every stage.
            var localCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            _logger.Trace("Starting to migrating volume image: '{0}'", OriginalVolumeImage.DisplayName);

            // The read queue carries entries holding only ids. The write queue carries entries
            // whose data has been read.
            using (var readQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength))
            using (var writeQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength))
            {
                var generateReadRequestsTask = new Task(() => GenerateReadRequestsAction(rawMount, progress, localCancellationTokenSource, readQueue), localCancellationTokenSource.Token, TaskCreationOptions.LongRunning);

                var readTask = new Task(() => ReadAction(rawMount, readQueue, localCancellationTokenSource, writeQueue), localCancellationTokenSource.Token, TaskCreationOptions.LongRunning);

                try
                {
                    var taskList = new List<Task> { generateReadRequestsTask, readTask };
                    taskList.ForEach(x => x.Start());

                    // The writer runs on the calling thread and returns once the reader completes
                    // the write queue or the token is cancelled. Only then does WaitAll collect
                    // failures from the two tasks.
                    WriteAllData(rawBuilder, dataFlushedCallback, progress, localCancellationTokenSource, writeQueue);

                    // Task.WaitAll is used to pass the aggregate exceptions up (instead of Task.Wait that throws just one exception)
                    Task.WaitAll(taskList.ToArray());
                }
                catch (InvalidOperationException)
                {
                    // Throw correct exception for the cancellation of parallel write
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reached only when the caller did not cancel, so the original exception is
                    // kept.
                    throw;
                }
                catch (AggregateException ex)
                {
                    // Throw correct exception for the cancellation of parallel write
                    cancellationToken.ThrowIfCancellationRequested();

                    // If any inner failure is a DedupeVolumeManagerException, it is rethrown
                    // alone. Otherwise the remaining failures are rethrown without the
                    // OperationCanceledExceptions caused by the linked cancel.
                    var innerExceptions = ex.Flatten().InnerExceptions;
                    var criticalError = innerExceptions.FirstOrDefault(x => x is Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException);
                    if (criticalError != null)
                    {
                        throw criticalError;
                    }

                    throw new AggregateException(innerExceptions.Where(x => !(x is OperationCanceledException)));
                }
                finally
                {
                    // After a failure, entries left in the queues still hold pooled buffers.
                    // Enumerating a BlockingCollection directly does not remove items or block.
                    EmptyQueue(readQueue);
                    EmptyQueue(writeQueue);
                }
            }
        }

        /// <summary>
        /// Workers share dataWrittenBeforeFlush by reference, updated through Interlocked.
        /// NoBuffering makes each worker take one entry at a time instead of grabbing chunks from
        /// the blocking enumerable. The degree of parallelism comes from RelocationWriteThreads.
        /// </summary>
        private void WriteAllData(IO3EVolumeSnapshotRawBuilder rawBuilder, Action<uint> dataFlushedCallback, Action<ulong> progress, CancellationTokenSource localCancellationTokenSource, BlockingCollection<QueueEntry> writeQueue)
        {
            int dataWrittenBeforeFlush = 0;

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism =
                (int)TargetRepository.Configuration.LowLevelConfiguration.RelocationWriteThreads,
                CancellationToken = localCancellationTokenSource.Token
            };

            var partitioner = Partitioner.Create(writeQueue.GetConsumingEnumerable(localCancellationTokenSource.Token), EnumerablePartitionerOptions.NoBuffering);

            // Each entry is disposed after its write, whether it succeeds or fails. On a failure,
            // CompleteAdding makes the reader's next Add throw and Cancel stops the other stages.
            // The exception is rethrown so Parallel.ForEach reports it.
            Parallel.ForEach(partitioner, parallelOptions, (entry) =>
            {
                try
                {
                    WriteSingleEntry(rawBuilder, dataFlushedCallback, progress, ref dataWrittenBeforeFlush, entry);
                }
                catch (Exception)
                {
                    // Fully stop the write task
                    writeQueue.CompleteAdding();
                    localCancellationTokenSource.Cancel();

                    throw;
                }
                finally
                {
                    entry.Dispose();
                }
            });
        }

        /// <summary>
        /// Once Add succeeds, ownership of the entry passes to the write queue. If reading or
        /// adding fails, the entry is disposed here. The write queue is completed only when the
        /// loop ends normally, that is, after the generator completes the read queue. On failure
        /// the writer stops through cancellation instead.
        /// </summary>
        private static void ReadAction(IVolumeImageReadOnlyRawMount rawMount, BlockingCollection<QueueEntry> readQueue, CancellationTokenSource localCancellationTokenSource, BlockingCollection<QueueEntry> writeQueue)
        {
            foreach (var entry in readQueue.GetConsumingEnumerable(localCancellationTokenSource.Token))
            {
                try
                {
                    // Check if we were cancelled
                    localCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    writeQueue.Add(ReadSingleEntry(rawMount, entry), localCancellationTokenSource.Token);
                }
                catch
                {
                    entry.Dispose();

                    readQueue.CompleteAdding();
                    localCancellationTokenSource.Cancel();

                    throw;
                }
            }

            writeQueue.CompleteAdding();
        }

        /// <summary>
        /// Reads EntriesInBuffer records, named by RecordBuffer, into DataBuffer and
        /// RecordMetadataBuffer, and blocks until done. A failed read surfaces from Wait as an
        /// AggregateException.
        /// </summary>
        private static QueueEntry ReadSingleEntry(IVolumeImageReadOnlyRawMount rawMount, QueueEntry entry)
        {
            var readTask = rawMount.StartReadRawRecords(
                                        entry.DataBuffer,
                                        entry.RecordBuffer,
                                        entry.RecordMetadataBuffer,
                                        entry.EntriesInBuffer);

            readTask.Wait();

            return entry;
        }

        /// <summary>
        /// Writes the entry's data under the ids in BlockBuffer and blocks until the write
        /// completes.
        /// </summary>
        private void WriteSingleEntry(IO3EVolumeSnapshotRawBuilder rawBuilder, Action<uint> dataFlushedCallback, Action<ulong> progress, ref int dataWrittenBeforeFlush, QueueEntry entry)
        {
            var writeTask = rawBuilder.StartWrite(
                                       entry.DataBuffer,
                                       entry.BlockBuffer,
                                       entry.RecordMetadataBuffer,
                                       entry.EntriesInBuffer);

            writeTask.Wait();

            // Each entry counts as 8192 bytes; for example, 3 entries give 24576 bytes.
            var bytesJustWritten = entry.EntriesInBuffer * 8192u;

            UpdateProgress(progress, bytesJustWritten);

            // Once the running total across workers reaches RelocationFlushAfterBytes, the
            // callback receives that total and the counter goes back to 0.
            var totalWrittenBeforeFlush = Interlocked.Add(ref dataWrittenBeforeFlush, (int)bytesJustWritten);
            if (totalWrittenBeforeFlush >= TargetRepository.Configuration.LowLevelConfiguration.RelocationFlushAfterBytes)
            {
                dataFlushedCallback((uint)totalWrittenBeforeFlush);

                Interlocked.Exchange(ref dataWrittenBeforeFlush, 0);
            }
        }

        /// <summary>
        /// Bytes for allocated blocks that are not in the first bitmap are added to progress up
        /// front. For example, 100 allocated blocks with 40 in the first bitmap give 60 × 8192 =
        /// 491520 bytes. The mount then enumerates the pairs to copy from both bitmaps.
        /// </summary>
        private IEnumerable<Tuple<ulong, ulong>> GenerateIndexEntries(IVolumeImageReadOnlyRawMount rawMount, Action<ulong> progress)
        {
            var bitmaps = GetBlocksToMigrate(rawMount);
            var blocksNotToMigrate = bitmaps.Item1;
            var allocatedBlocks = bitmaps.Item2;

            var blocksToNotTransferSize = (allocatedBlocks.CountSetBits() - blocksNotToMigrate.CountSetBits()) * 
                8192ul;

            UpdateProgress(progress, blocksToNotTransferSize);
            _logger.Debug("Already migrated data added to the job progress {0}", BytesFormatter.Format(blocksToNotTransferSize));

            return rawMount.EnumerateEntries(blocksNotToMigrate, allocatedBlocks);
        }

        /// <summary>
        /// Producer stage. The read queue is always completed in finally, even on failure, so
        /// ReadAction's loop can end.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposed correctly!")]
        private void GenerateReadRequestsAction(
            IVolumeImageReadOnlyRawMount rawMount,
            Action<ulong> progress,
            CancellationTokenSource localCancellationTokenSource,
            BlockingCollection<QueueEntry> readQueue)
        {
            // start with first entry
            QueueEntry currentEntry = new QueueEntry(BufferService);
            var ct = localCancellationTokenSource.Token;

            try
            {
                foreach (var indexEntry in GenerateIndexEntries(rawMount, progress))
                {
                    // currentEntry is passed by ref because AccumulateAndPost replaces it with a
                    // fresh entry after posting a full one.
                    AccumulateAndPost(indexEntry, ref currentEntry, e => readQueue.Add(e, ct));
                }

                // Post last (probably -not full) buffer
                if (currentEntry.EntriesInBuffer != 0)
                {
                    // Only a partly filled last entry is posted; an empty one is disposed instead.
                    readQueue.Add(currentEntry, ct);
                }
                else
                {
                    currentEntry.Dispose();
                }
            }
            catch
            {
                // currentEntry is still owned here: either it was never posted, or its post threw.
                currentEntry.Dispose();
                localCancellationTokenSource.Cancel();

                throw;
            }
            finally
            {
                readQueue.CompleteAdding();
            }
        }

        /// <summary>
        /// The pair is stored at index EntriesInBuffer, which stays below RecordsPerBuffer because
        /// a full entry is replaced at once. With RecordsPerBuffer 4, the fourth pair fills the
        /// entry and posts it, and the fifth pair goes to slot 0 of a new entry.
        /// </summary>
        private void AccumulateAndPost(
            Tuple<ulong, ulong> indexEntry, 
            ref QueueEntry currentEntry,
            Action<QueueEntry> postEntry)
        {
            currentEntry.BlockBuffer.Block[currentEntry.EntriesInBuffer] = indexEntry.Item1;
            currentEntry.RecordBuffer.Block[currentEntry.EntriesInBuffer] = indexEntry.Item2;

            currentEntry.EntriesInBuffer++;

            if (currentEntry.EntriesInBuffer == BufferService.RecordsPerBuffer)
            {
                // We have enough to post new request
                postEntry(currentEntry);

                // Create new buffers for new read request
                currentEntry = new QueueEntry(BufferService);
            }
        }

        /// <summary>
        /// A null progress callback is skipped.
        /// </summary>
        private static void UpdateProgress(Action<ulong> progress, ulong done)
        {
            if (progress != null)
            {
                progress(done);
            }
        }

        /// <summary>
        /// Disposes every entry still present without removing it from the queue.
        /// </summary>
        private static void EmptyQueue(IEnumerable<QueueEntry> queue)
        {
            foreach (var entry in queue)
            {
                entry.Dispose();
            }
        }

        /// <summary>
        /// Returns the result of CalculateBlocksToTransfer together with the allocated bitmap. The
        /// precise result must satisfy migrated + result = allocated; for example, 100 allocated
        /// with 30 migrated must give 70. On a mismatch, both bitmaps are saved and the simplified
        /// calculation is used instead. If any earlier step throws, the first bitmap becomes the
        /// whole allocated bitmap.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        private Tuple<IBitmap, IBitmap> GetBlocksToMigrate(IVolumeImageMount mount)
        {
            var allocatedBlocks = mount.GetAllocatedBlocks();

            IBitmap notToTransferBlocks;

            try
            {
                var volumeImage = mount.VolumeImage;

                // Previously migrated blocks are looked up by the agent id, driver volume id,
                // epoch and previous epoch of the mounted image.
                var migratedBlocks = TargetRepository.GetVolumeSnapshotMigratedBlocks(
                    volumeImage.AgentId,
                    volumeImage.DriverVolumeId,
                    volumeImage.EpochNumber,
                    volumeImage.PreviousEpochNumber);


                try
                {
                    notToTransferBlocks = allocatedBlocks.CalculateBlocksToTransfer(migratedBlocks);

                    if (migratedBlocks.CountSetBits() + notToTransferBlocks.CountSetBits() != allocatedBlocks.CountSetBits())
                    {
                        allocatedBlocks.SaveBitmaps(migratedBlocks);
                        throw new InvalidOperationException("Failed to calculate blocks to migrate. We are so sorry.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Failed to calculate blocks to migrate precisely. Will try to use simplified calculation algorithm");
                    notToTransferBlocks = allocatedBlocks.CalculateBlocksToTransferSimplified(migratedBlocks);
                }

                // Bit counts are logged as bytes at 8192 per bit.
                _logger.Debug("Previously migrated '{0}' bytes", migratedBlocks.CountSetBits() * 8192ul);

                _logger.Debug("Will migrate now '{0}' bytes", notToTransferBlocks.CountSetBits() * 8192ul);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, @"Failed to get previously migrated blocks. Will migrate entire volume image");

                notToTransferBlocks = allocatedBlocks;
            }

            return new Tuple<IBitmap, IBitmap>(notToTransferBlocks, allocatedBlocks);
        }
    }
}
