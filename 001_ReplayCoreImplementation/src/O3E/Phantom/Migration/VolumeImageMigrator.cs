/*
 * Copies the blocks of a volume image into a snapshot builder through a three-stage pipeline. A
 * long-running task lists the blocks still to migrate and packs their block and record ids into
 * pooled buffer entries on a read queue. A second long-running task fills each entry's data by
 * reading raw records from the mount and passes it to a write queue. The calling thread drains the
 * write queue with a bounded parallel loop that writes each entry, reports progress and fires
 * flush callbacks. A failure in any stage cancels one shared linked token so the other stages stop
 * too.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// Concrete migrator that reads from a raw mount of the source image; the base class runs
    /// MigrateData and then copies the metadata.
    /// </summary>
    internal class VolumeImageMigrator : VolumeImageMigratorBase
    {
        /// <summary>
        /// Capacity of each of the two blocking queues. Once a queue is full, its producer blocks
        /// on Add, which limits how many pooled buffers wait between stages.
        /// </summary>
        private const uint MaxWriteQueueLength = 64;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Lazy<IVolumeImageReadOnlyRawMount> _volumeImageMount;
        private readonly Lazy<IO3EVolumeSnapshotRawBuilderMigration> _volumeSnapshotBuilder;
        private bool _disposed;

        public VolumeImageMigrator(Action<uint> dataWrittenCallback, Action<ulong> progress,
            AgentAssociation agentAssociation, IO3ERepository repository, IVolumeImage volumeImage,
            Func<IO3EVolumeSnapshotRawBuilderMigration> volumeSnapshotBuilderCreationCallback,
            IBufferService bufferService, IVolumeImageFactory volumeImageFactory,
            IRecoveryPointsStorage recoveryPointsStorage, bool migrateIncrementalAsBase,
            uint reassignedEpoch, uint reassignedPreviousEpoch, uint reassignedRestoredEpoch)
                : base(dataWrittenCallback, progress, agentAssociation, repository, bufferService, volumeImageFactory,
                    recoveryPointsStorage, migrateIncrementalAsBase, reassignedEpoch, reassignedPreviousEpoch,
                    reassignedRestoredEpoch)
        {
            // An incremental image migrated as a base uses the full raw mount instead of the plain
            // raw mount; nothing is mounted until the Lazy value is first read.
            _volumeImageMount = migrateIncrementalAsBase
                                    ? new Lazy<IVolumeImageReadOnlyRawMount>(() => volumeImage.MountReadOnlyFullRaw())
                                    : new Lazy<IVolumeImageReadOnlyRawMount>(() => volumeImage.MountReadOnlyRaw());

            // The builder comes from the caller's callback and is created only on first use, so
            // Dispose can tell whether there is one to dispose.
            _volumeSnapshotBuilder = new Lazy<IO3EVolumeSnapshotRawBuilderMigration>(volumeSnapshotBuilderCreationCallback);
        }

        public override IO3EVolumeSnapshotRawBuilderMigration VolumeSnapshotBuilder
        {
            get { return _volumeSnapshotBuilder.Value; }
        }

        public override IVolumeImage OriginalVolumeImage
        {
            // Reading this creates the mount if it does not exist yet.
            get { return VolumeImageMount.VolumeImage; }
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
        /// Disposes only what the Lazy fields actually created, and only once; a call with
        /// disposing false does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    if (_volumeImageMount.IsValueCreated)
                    {
                        _volumeImageMount.Value.Dispose();
                    }

                    if (_volumeSnapshotBuilder.IsValueCreated)
                    {
                        _volumeSnapshotBuilder.Value.Dispose();
                    }

                    _disposed = true;
                }
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Task dispose may be harmful")]
        private void MigrateDataInternal(IVolumeImageReadOnlyRawMount rawMount, IO3EVolumeSnapshotRawBuilder rawBuilder,
            CancellationToken cancellationToken, Action<uint> dataFlushedCallback, Action<ulong> progress)
        {
            // Linked to the caller's token, so the caller can still cancel, while any stage can
            // also cancel this source to stop the other two.
            var localCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _logger.Trace("Starting to migrating volume image: '{0}'", OriginalVolumeImage.DisplayName);
            using (var readQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength))
            using (var writeQueue = new BlockingCollection<QueueEntry>((int)MaxWriteQueueLength))
            {
                // The tasks are created unstarted and marked LongRunning, so each producer stage
                // gets its own thread rather than a pool thread.
                var generateReadRequests = new Task(() => GenerateReadRequestsAction(rawMount, progress, localCancellationTokenSource, readQueue),
                    localCancellationTokenSource.Token, TaskCreationOptions.LongRunning);
                var readAction = new Task(
                    () => ReadAction(rawMount, readQueue, localCancellationTokenSource, writeQueue), localCancellationTokenSource.Token,
                    TaskCreationOptions.LongRunning);

                try
                {
                    var tasks = new List<Task> { generateReadRequests, readAction };
                    // Both producer stages start before the consumer loop, which runs on the
                    // current thread as the third stage.
                    tasks.ForEach(x => x.Start());
                    WriteAllData(rawBuilder, dataFlushedCallback, progress, localCancellationTokenSource, writeQueue);

                    // Reached only after the write loop has finished; WaitAll then raises any
                    // producer faults as an AggregateException.
                    Task.WaitAll(tasks.ToArray());
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException can come from adding to a queue that another
                    // stage has already closed after a failure. If the caller cancelled, an
                    // OperationCanceledException is thrown in its place.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
                catch (AggregateException ex)
                {
                    // Caller cancellation takes priority over any faults the stages reported.
                    cancellationToken.ThrowIfCancellationRequested();

                    var innerExceptions = ex.Flatten().InnerExceptions;
                    // A DedupeVolumeManagerException from any stage is rethrown on its own instead
                    // of inside the aggregate.
                    Exception detailedException = innerExceptions.FirstOrDefault(x => x is DedupeVolumeManagerException);
                    if (detailedException != null)
                    {
                        throw detailedException;
                    }

                    // Otherwise the cancellations that other stages raised in reaction to the
                    // first failure are dropped, and only the remaining errors are kept.
                    throw new AggregateException(innerExceptions.Where(x => !(x is OperationCanceledException)));
                }
                finally
                {
                    // After a failure, entries left in either queue still hold pooled buffers.
                    // Enumerating a BlockingCollection directly walks a snapshot without removing
                    // items, so each leftover entry is disposed here.
                    EmptyQueue(readQueue);
                    EmptyQueue(writeQueue);
                }
            }
        }

        private void WriteAllData(IO3EVolumeSnapshotRawBuilder rawBuilder, Action<uint> dataFlushedCallback, Action<ulong> progress,
            CancellationTokenSource localCancellationTokenSource, BlockingCollection<QueueEntry> writeQueue)
        {
            // Shared by all parallel write iterations and changed only through Interlocked; it
            // counts the bytes written since the last flush callback.
            int dataWrittenBeforeFlush = 0;
            // The repository's low-level configuration sets the write parallelism, and the linked
            // token stops the loop when any stage fails.
            var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = (int)TargetRepository.Configuration.LowLevelConfiguration.MigrationWriteThreads,
                    CancellationToken = localCancellationTokenSource.Token
                };
            // NoBuffering makes each worker take one entry at a time, so entries are not held back
            // in chunks. The loop ends once the read stage calls CompleteAdding and the queue is
            // empty.
            var partitioner = Partitioner.Create(writeQueue.GetConsumingEnumerable(localCancellationTokenSource.Token),
                EnumerablePartitionerOptions.NoBuffering);

            Parallel.ForEach(partitioner,
                options,
                entry =>
                    {
                        try
                        {
                            WriteSingleEntry(rawBuilder, dataFlushedCallback, progress, ref dataWrittenBeforeFlush, entry);
                        }
                        catch (Exception)
                        {
                            // A failed write closes the write queue and cancels the shared token
                            // so the reader and generator stop. The exception is then rethrown,
                            // and Parallel.ForEach reports it.
                            writeQueue.CompleteAdding();
                            localCancellationTokenSource.Cancel();
                            throw;
                        }
                        finally
                        {
                            // Every entry is disposed after its write, whether or not the write
                            // succeeded, which returns its buffers.
                            entry.Dispose();
                        }
                    });
        }

        /// <summary>
        /// Middle stage: fills each entry taken from the read queue and forwards it. It closes the
        /// write queue only after the read queue is completed and drained, and that is what ends
        /// the write loop.
        /// </summary>
        private static void ReadAction(IVolumeImageReadOnlyRawMount rawMount, BlockingCollection<QueueEntry> readQueue,
            CancellationTokenSource localCancellationTokenSource, BlockingCollection<QueueEntry> writeQueue)
        {
            foreach (QueueEntry entry in readQueue.GetConsumingEnumerable(localCancellationTokenSource.Token))
            {
                try
                {
                    localCancellationTokenSource.Token.ThrowIfCancellationRequested();
                    writeQueue.Add(ReadSingleEntry(rawMount, entry), localCancellationTokenSource.Token);
                }
                catch
                {
                    // The entry taken here never reaches the write queue, so it is disposed here.
                    // Closing the read queue and cancelling the token stops the other stages.
                    entry.Dispose();
                    readQueue.CompleteAdding();
                    localCancellationTokenSource.Cancel();
                    throw;
                }
            }

            // Not reached if the loop throws, including on cancellation; the write loop then ends
            // through the cancelled token instead.
            writeQueue.CompleteAdding();
        }

        /// <summary>
        /// Reads the records named in the entry's record id buffer into its data and metadata
        /// buffers, blocking this thread until the read finishes. The count the read returns is not
        /// used, and the same entry is returned.
        /// </summary>
        private static QueueEntry ReadSingleEntry(IVolumeImageReadOnlyRawMount rawMount, QueueEntry entry)
        {
            Task<uint> readTask = rawMount.StartReadRawRecords(entry.DataBuffer, entry.RecordBuffer, entry.RecordMetadataBuffer,
                entry.EntriesInBuffer);
            readTask.Wait();
            return entry;
        }

        private void WriteSingleEntry(IO3EVolumeSnapshotRawBuilder rawBuilder, Action<uint> dataFlushedCallback, Action<ulong> progress, ref int dataWrittenBeforeFlush,
            QueueEntry entry)
        {
            // The builder gets the block ids, not the record ids, together with the data that was
            // read.
            Task write = rawBuilder.StartWrite(entry.DataBuffer, entry.BlockBuffer, entry.RecordMetadataBuffer, entry.EntriesInBuffer);
            write.Wait();

            // Each entry slot counts as 8192 bytes, so an entry holding 16 records adds 131072
            // bytes to progress and to the flush counter.
            uint dataWritten = entry.EntriesInBuffer * 8192u;
            UpdateProgress(progress, dataWritten);
            // Interlocked.Add returns the new total, so each thread checks its own post-add value
            // against the threshold.
            int atomicallyCopiedVariable = Interlocked.Add(ref dataWrittenBeforeFlush, (int)dataWritten);

            // When the total since the last flush reaches MigrationFlushAfterBytes, the callback
            // receives that total and the counter is reset to zero.
            if (atomicallyCopiedVariable >= TargetRepository.Configuration.LowLevelConfiguration.MigrationFlushAfterBytes)
            {
                dataFlushedCallback((uint)atomicallyCopiedVariable);
                Interlocked.Exchange(ref dataWrittenBeforeFlush, 0);
            }
        }

        /// <summary>
        /// Yields (block id, record id) pairs to read. Blocks that are allocated but not in the
        /// migrate set count as already done: with 1000 allocated and 400 left, 600 × 8192 =
        /// 4915200 bytes are reported before any data moves.
        /// </summary>
        private IEnumerable<Tuple<ulong, ulong>> GenerateIndexEntries(IVolumeImageReadOnlyRawMount rawMount, Action<ulong> progress)
        {
            Tuple<IBitmap, IBitmap> bitmaps = GetBlocksToMigrate(rawMount);
            var bitmapToMigrate = bitmaps.Item1;
            var allocatedBlocksBitmap = bitmaps.Item2;

            ulong bytesMigratedBefore = (allocatedBlocksBitmap.CountSetBits() - bitmapToMigrate.CountSetBits()) * 8192ul;
            UpdateProgress(progress, bytesMigratedBefore);
            _logger.Debug("Already migrated data added to the job progress {0}", BytesFormatter.Format(bytesMigratedBefore));

            return BitmapManipulationHelper.EnumerateEntries(rawMount, bitmapToMigrate, allocatedBlocksBitmap);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposed correctly!")]
        private void GenerateReadRequestsAction(IVolumeImageReadOnlyRawMount rawMount, Action<ulong> progress,
            CancellationTokenSource localCancellationTokenSource, BlockingCollection<QueueEntry> readQueue)
        {
            // Starts with one empty entry; AccumulateAndPost swaps it out by reference each time
            // it posts a full one.
            var entry = new QueueEntry(BufferService);
            var ct = localCancellationTokenSource.Token;
            try
            {
                // GenerateIndexEntries runs here, so the bitmap work and the early progress report
                // both happen on this task's thread.
                foreach (var indexEntry in GenerateIndexEntries(rawMount, progress))
                {
                    AccumulateAndPost(indexEntry, ref entry,
                        e => readQueue.Add(e, ct));
                }

                // A partly filled last entry is posted. An empty one, which also covers a volume
                // with nothing to migrate, is disposed instead.
                if (entry.EntriesInBuffer != 0)
                {
                    readQueue.Add(entry, ct);
                }
                else
                {
                    entry.Dispose();
                }
            }
            catch
            {
                // If posting throws, the reference has not yet been replaced, so the entry that
                // failed to post is the one disposed here.
                entry.Dispose();
                localCancellationTokenSource.Cancel();
                throw;
            }
            finally
            {
                // The read queue is always closed, so the read stage's consuming loop ends whether
                // this stage succeeded or failed.
                readQueue.CompleteAdding();
            }
        }

        /// <summary>
        /// Stores the pair in the next free slot of the entry's block and record buffers. When the
        /// count reaches RecordsPerBuffer, the entry is posted and a fresh one is allocated. For
        /// example, with 4 records per buffer the 4th pair posts the entry and the 5th goes to slot
        /// 0 of a new one.
        /// </summary>
        private void AccumulateAndPost(Tuple<ulong, ulong> indexEntry, ref QueueEntry currentEntry, Action<QueueEntry> postEntry)
        {
            currentEntry.BlockBuffer.Block[(int)currentEntry.EntriesInBuffer] = indexEntry.Item1;
            currentEntry.RecordBuffer.Block[(int)currentEntry.EntriesInBuffer] = indexEntry.Item2;
            currentEntry.EntriesInBuffer++;

            if (currentEntry.EntriesInBuffer == BufferService.RecordsPerBuffer)
            {
                postEntry(currentEntry);
                currentEntry = new QueueEntry(BufferService);
            }
        }

        /// <summary>
        /// Progress may be null. The values reported are byte increments, not running totals.
        /// </summary>
        private static void UpdateProgress(Action<ulong> progress, ulong done)
        {
            if (progress != null)
            {
                progress(done);
            }
        }

        private static void EmptyQueue(IEnumerable<QueueEntry> queue)
        {
            foreach (var entry in queue)
            {
                entry.Dispose();
            }
        }

        /// <summary>
        /// Returns (blocks to migrate, allocated blocks). The precise difference against the
        /// repository's migrated blocks is checked by counting set bits. If that check fails or
        /// throws, the simplified calculation is used. If reading the migrated blocks fails, every
        /// allocated block is migrated.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                     Justification = "This should not throw")]
        private Tuple<IBitmap, IBitmap> GetBlocksToMigrate(IVolumeImageMount mount)
        {
            var allocatedBlocksBitmap = mount.GetAllocatedBlocks();
            IBitmap bitmapToMigrate;

            try
            {
                var volumeImage = mount.VolumeImage;
                var alreadyMigratedBitmap = TargetRepository.GetVolumeSnapshotMigratedBlocks(volumeImage.AgentId,
                    volumeImage.DriverVolumeId, volumeImage.EpochNumber, volumeImage.PreviousEpochNumber);

                try
                {
                    bitmapToMigrate = BitmapManipulationHelper.CalculateBlocksToTransfer(allocatedBlocksBitmap,
                        alreadyMigratedBitmap);
                    // With 1000 allocated and 300 already migrated, a result of 700 passes; 650
                    // fails, and both source bitmaps are saved before the fallback.
                    if (alreadyMigratedBitmap.CountSetBits() + bitmapToMigrate.CountSetBits() != allocatedBlocksBitmap.CountSetBits())
                    {
                        BitmapManipulationHelper.SaveBitmaps(allocatedBlocksBitmap, alreadyMigratedBitmap);

                        throw new InvalidOperationException("Failed to calculate blocks to migrate. We are so sorry.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Failed to calculate blocks to migrate precisely. Will try to use simplified calculation algorithm");
                    bitmapToMigrate = BitmapManipulationHelper.CalculateBlocksToTransferSimplified(allocatedBlocksBitmap,
                        alreadyMigratedBitmap);
                }

                _logger.Debug("Previously migrated '{0}' bytes", alreadyMigratedBitmap.CountSetBits() * 8192ul);
                _logger.Debug("Will migrate now '{0}' bytes", bitmapToMigrate.CountSetBits() * 8192ul);
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Failed to get previously migrated blocks. Will migrate entire volume image");
                bitmapToMigrate = allocatedBlocksBitmap;
            }

            return new Tuple<IBitmap, IBitmap>(bitmapToMigrate, allocatedBlocksBitmap);
        }

        /// <summary>
        /// Owns one batch: four pooled buffers from the buffer service plus the count of filled
        /// slots. The generator fills the block and record ids, and the reader fills the data and
        /// metadata.
        /// </summary>
        private sealed class QueueEntry : IDisposable
        {
            public QueueEntry(IBufferService bufferService)
            {
                DataBuffer =
                    bufferService.GetRecordDataBuffer(typeof(VolumeImageIndexRebuilder));
                RecordMetadataBuffer =
                    bufferService.GetRecordMetadataBuffer(
                        typeof(VolumeImageIndexRebuilder));
                RecordBuffer =
                    bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
                BlockBuffer =
                    bufferService.GetRecordIdsBuffer(typeof(VolumeImageIndexRebuilder));
            }

            public IBuffer<byte> DataBuffer { get; private set; }
            public IBuffer<RecordMetadata> RecordMetadataBuffer { get; private set; }
            public IBuffer<ulong> RecordBuffer { get; private set; }
            public IBuffer<ulong> BlockBuffer { get; private set; }
            public uint EntriesInBuffer { get; set; }

            /// <summary>
            /// Each buffer is set to null after it is disposed, so calling Dispose again does
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                if (DataBuffer != null)
                {
                    DataBuffer.Dispose();
                    DataBuffer = null;
                }

                if (RecordMetadataBuffer != null)
                {
                    RecordMetadataBuffer.Dispose();
                    RecordMetadataBuffer = null;
                }

                if (RecordBuffer != null)
                {
                    RecordBuffer.Dispose();
                    RecordBuffer = null;
                }

                if (BlockBuffer != null)
                {
                    BlockBuffer.Dispose();
                    BlockBuffer = null;
                }
            }
        }
    }
}
