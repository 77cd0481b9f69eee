/*
 * Streams a read-only raw mount of a volume image to a remote slave agent through a three-stage
 * pipeline, sending only the records the slave reports as missing. Stage one reads records from
 * the mount and splits them into pooled pipeline items. Stage two sends each item's record keys to
 * the slave and packs the records it names as missing into the item's raw data. Stage three
 * transfers that data and hands the item back to stage one through a recycle queue. The stages
 * share bounded blocking collections and a cancellation source: a failed or cancelled stage
 * cancels the others, and a final watchdog task drains the queues and reports the outcome to the
 * caller.
 */
using System;
using System.Collections.Concurrent;
using Partitioners = System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Http;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.O3E;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Sender for one replication session. SendIt is the only public entry point, and it may run
    /// only one transfer at a time because the cancellation fields are per instance.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "I get paid for messy code")]
    public sealed class VolumeImageSenderO3E : VolumeImageSenderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Bounds the initial-data and missing-block queues, so a producer blocks in Add once 16
        /// items wait, which keeps a fast stage from running ahead of a slower one.
        /// </summary>
        private const int CollectionCapacity = 16;
        /// <summary>
        /// Bounds the recycle queue and also caps how many pipeline items stage one allocates, so
        /// at most 64 items ever exist per transfer.
        /// </summary>
        private const int BuffersCollectionCapacity = 64;

        private readonly IReplicatedRecordReaderWriterFactory _readerWriterFactory;
        private readonly IBufferService _bufferService;
        private readonly ISpeedLimiter _speedLimiter;
        /// <summary>
        /// Serializes the check-and-cancel in CancelAllWorkerTasks, which continuations of
        /// different stages may run at the same time.
        /// </summary>
        private readonly object _cancellationTokenSourceLock;
        /// <summary>
        /// Shared by all parallel stage-three workers; each transfer records its byte count here,
        /// and Rate is passed to the progress callback.
        /// </summary>
        private readonly MultithreadTaskRateCalculator _rateCalculator;
        private readonly IO3EDiagnosticsMessageProcessor _diagnosticsMessageProcessor;

        /// <summary>
        /// The caller's token, kept apart from the linked source so ThrowIfErrorOccured can tell an
        /// outside cancellation from one raised internally after a stage failed.
        /// </summary>
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Source created from the caller's token; the stages watch its token, and
        /// CancelAllWorkerTasks cancels it to stop every stage. SendIt disposes it and sets it to
        /// null.
        /// </summary>
        private CancellationTokenSource _linkedCancellationTokenSource;

        public VolumeImageSenderO3E(IReplicatedRecordReaderWriterFactory readerWriterFactory,
            IBufferService bufferService, IO3EDiagnosticsMessageProcessor diagnosticsMessageProcessor,
            VolumeImageSenderRequest request)
            : base(request)
        {
            _readerWriterFactory = readerWriterFactory;
            _bufferService = bufferService;
            // One limiter serves both the key negotiation calls and the data transfer calls, so
            // the speed limit covers all traffic of the session.
            _speedLimiter = new SpeedLimiter(request.MaxTransferSpeed);
            _rateCalculator = new MultithreadTaskRateCalculator();
            _cancellationTokenSourceLock = new object();
            _diagnosticsMessageProcessor = diagnosticsMessageProcessor;
        }

        #region Public members

        /// <summary>
        /// Blocks until the whole pipeline finishes. Stage failures reach the caller as the
        /// AggregateException thrown by the watchdog, and a cancellation reaches it as an
        /// OperationCanceledException. Task.Wait wraps either one in another AggregateException.
        /// </summary>
        public override void SendIt(CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback)
        {
            // The image lock, the mount and the performance logger stay open until the watchdog
            // task completes, because every stage reads from the mount or records to counters
            // built on the logger.
            using (Request.VolumeImage.LockImage(VolumeImageLockPurposeFlags.Read | VolumeImageLockPurposeFlags.Transfer))
            using (var mount = Request.VolumeImage.MountReadOnlyRaw())
            using (var counter = _logger.CreatePerformanceLogger("replication.{0}.volumeImageSender", Request.VolumeImage.DisplayName))
            {
                _cancellationToken = cancellationToken;
                // Must be set before the stages start, because any stage continuation may call
                // CancelAllWorkerTasks, which reads this field.
                _linkedCancellationTokenSource = cancellationToken.CreateLinkedSource();

                var task = InitializeWorkerTasks(_linkedCancellationTokenSource.Token, progressCallback, mount, counter);

                try
                {
                    // Waits on the watchdog, not on the stages, so this returns only after every
                    // queue is drained and every leftover item is disposed.
                    task.Wait();
                }
                finally
                {
                    // The finally block disposes the linked source even when the watchdog throws.
                    // Setting the field to null makes IsLinkedCancalletionRequestedOnly return
                    // false after this point.
                    if (_linkedCancellationTokenSource != null)
                    {
                        _linkedCancellationTokenSource.Dispose();
                        _linkedCancellationTokenSource = null;
                    }
                }
            }
        }

        #endregion Public members

        /// <summary>
        /// Wires up the three stages and the watchdog and returns the watchdog task. Each stage
        /// gets two continuations. On failure or cancellation, one cancels every stage. On success,
        /// the other completes its output queue so the next stage's consuming loop can end.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SendRawDataToSlave",
            Justification = "This is method name")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Not a time for refactoring.")]
        private Task InitializeWorkerTasks(CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback,
            IVolumeImageReadOnlyRawMount mount, IPerformanceLogger performanceLogger)
        {
            BlockingCollection<VolumeImageReplicatorPipelineItemO3E> initialDataBlocksCollection;
            IPerformanceCounter readDataFromMountCounter;
            BlockingCollection<VolumeImageReplicatorPipelineItemO3E> missingBlocksCollection;
            IPerformanceCounter blockKeysSentCounter;
            IPerformanceCounter missingBlockKeysReceivedCounter;
            IPerformanceCounter rawBlocksSentCounter;

            CreatePerformanceCounters(performanceLogger, out readDataFromMountCounter, out blockKeysSentCounter,
                out missingBlockKeysReceivedCounter, out rawBlocksSentCounter);
            // Recycle queue: stage three puts finished items here and stage one takes them back,
            // so item buffers are reused rather than allocated for each read.
            var buffersCollection = new BlockingCollection<VolumeImageReplicatorPipelineItemO3E>(BuffersCollectionCapacity);
            InitializeCollections(out initialDataBlocksCollection, out missingBlocksCollection);

            //  Stage 1 - read blocks from mount, provide initial transfer
            var stage1Task = Task.Factory.StartNew
            (() => ReadDataFromMount(mount, buffersCollection, initialDataBlocksCollection, cancellationToken, readDataFromMountCounter),
                cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Without this, a failed reader would leave stages two and three blocked forever on a
            // queue that never completes.
            stage1Task.ContinueWith(antecedent => CancelAllWorkerTasks(),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
            // Completing the queue only after success lets stage two drain what is already queued
            // and then finish normally.
            stage1Task.ContinueWith(antecedent => initialDataBlocksCollection.CompleteAdding(),
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            //  Stage 2 - negotiate "lost" blocks on the slave 
            var stage2Task = Task.Factory.StartNew
            (() => NegotiateMissingBlocksOnSlave(initialDataBlocksCollection, missingBlocksCollection,
                cancellationToken, blockKeysSentCounter, missingBlockKeysReceivedCounter), cancellationToken,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);

            stage2Task.ContinueWith(antecedent => CancelAllWorkerTasks(),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
            stage2Task.ContinueWith(antecedent => missingBlocksCollection.CompleteAdding(),
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            //  Stage 3 - send the missing blocks
            var stage3Task = Task.Factory.StartNew
            (() =>
                {
                    _logger.Debug("SendRawDataToSlave task for session '{0}' has started.", Request.SessionId);

                    ParallelPipelines(missingBlocksCollection, cancellationToken, item =>
                        {
                            SendRawDataToSlave(item, rawBlocksSentCounter, progressCallback, cancellationToken);
                            // Returns the item to stage one for reuse. If this Add throws,
                            // DoActionWithItem disposes the item.
                            buffersCollection.Add(item, cancellationToken);
                        });

                    _logger.Debug("SendRawDataToSlave task for session '{0}' has finished.", Request.SessionId);
                }, cancellationToken,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Stage one is finished by the time this runs, so completing the recycle queue here
            // affects only the final cleanup.
            stage3Task.ContinueWith(antecedent => buffersCollection.CompleteAdding(),
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            stage3Task.ContinueWith(antecedent => CancelAllWorkerTasks(),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);

            //  Run a watchdog task
            Task[] workerTasks = { stage1Task, stage2Task, stage3Task };

            // Runs once all three stages have ended in any state. It first completes every queue
            // so no blocked Add or Take can outlive the pipeline, then disposes the items still
            // queued, and only after that decides the outcome.
            var watchdogTask = Task.Factory.ContinueWhenAll(workerTasks, antecedents =>
                {
                    //  Bring everyone down
                    FinalizeCollections(buffersCollection, initialDataBlocksCollection, missingBlocksCollection);

                    //  Do cleanup
                    EmptyCollections(buffersCollection, initialDataBlocksCollection, missingBlocksCollection);

                    //  Determine why we're here
                    ThrowIfErrorOccured(antecedents.Where(a => a.Exception != null)
                        .Select(a => a.Exception));

                    // Reached when no real error remained, for example after an outside
                    // cancellation, so the caller still sees that the transfer did not complete.
                    if (antecedents.Any(a => a.Status == TaskStatus.Canceled))
                    {
                        throw new OperationCanceledException();
                    }
                });

            return watchdogTask;
        }

        private static void InitializeCollections(out BlockingCollection<VolumeImageReplicatorPipelineItemO3E> initialDataBlocksCollection,
            out BlockingCollection<VolumeImageReplicatorPipelineItemO3E> missingBlocksCollection)
        {
            initialDataBlocksCollection = new BlockingCollection<VolumeImageReplicatorPipelineItemO3E>(CollectionCapacity);
            missingBlocksCollection = new BlockingCollection<VolumeImageReplicatorPipelineItemO3E>(CollectionCapacity);
        }

        /// <summary>
        /// Enumerating a BlockingCollection with foreach takes a snapshot and does not remove
        /// items, so this disposes whatever was still queued when the pipeline stopped.
        /// </summary>
        private static void EmptyCollections(params BlockingCollection<VolumeImageReplicatorPipelineItemO3E>[] collections)
        {
            foreach (var collection in collections)
            {
                foreach (var item in collection)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Completing adding makes producers' Add throw and lets consumers' Take and their
        /// consuming loops end, which frees any stage still blocked on a queue.
        /// </summary>
        private static void FinalizeCollections(params BlockingCollection<VolumeImageReplicatorPipelineItemO3E>[] collections)
        {
            foreach (var collection in collections)
            {
                collection.CompleteAdding();
            }
        }

        /// <summary>
        /// All four counters record min, max, sum, average and count. Mount reads are counted in
        /// bytes, keys and missing keys in keys, and sent data in blocks.
        /// </summary>
        private static void CreatePerformanceCounters(IPerformanceLogger performanceCounter,
            out IPerformanceCounter readDataFromMountCounter,
            out IPerformanceCounter blockKeysSentCounter,
            out IPerformanceCounter missingBlockKeysReceivedCounter,
            out IPerformanceCounter rawBlocksSentCounter)
        {
            readDataFromMountCounter = performanceCounter.CreateCounter("mount data read", "bytes", CounterFlags.Min | CounterFlags.Max | CounterFlags.Sum | CounterFlags.Average | CounterFlags.Count);
            blockKeysSentCounter = performanceCounter.CreateCounter("block keys sent", "block keys", CounterFlags.Min | CounterFlags.Max | CounterFlags.Sum | CounterFlags.Average | CounterFlags.Count);
            missingBlockKeysReceivedCounter = performanceCounter.CreateCounter("missing block keys received", "block keys", CounterFlags.Min | CounterFlags.Max | CounterFlags.Sum | CounterFlags.Average | CounterFlags.Count);
            rawBlocksSentCounter = performanceCounter.CreateCounter("missing raw blocks sent", "blocks", CounterFlags.Min | CounterFlags.Max | CounterFlags.Sum | CounterFlags.Average | CounterFlags.Count);
        }

        /// <summary>
        /// Stage one. It double-buffers: one background read fills the shared buffers while the
        /// results of the previous read, copied into local arrays, are cut into pipeline items of
        /// at most RecordsPerBuffer records each. It ends when a read returns zero records.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Need more leaks")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "My code cannot be simple")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ReadDataFromMount",
            Justification = "This is method name")]
        private void ReadDataFromMount
        (
            IVolumeImageReadOnlyRawMount mount,
            BlockingCollection<VolumeImageReplicatorPipelineItemO3E> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItemO3E> outputCollection,
            CancellationToken cancellationToken,
            IPerformanceCounter readDataFromMountCounter)
        {
            _logger.Debug("ReadDataFromMount task for session '{0}' has started.", Request.SessionId);

            // Each read asks for processorsCount times RecordsPerBuffer records. With 12 cores and
            // 32 records per buffer, that is 8 times 32, or 256 records, so the data buffer holds
            // 256 times 8192 bytes, or 2,097,152 bytes.
            var processorsCount = (ushort)Math.Min(Environment.ProcessorCount, 8);
            var blocksPerProcessor = _bufferService.RecordsPerBuffer;
            int createdItemCounter = 0;

            // These four buffers belong to the background read and are overwritten by every read.
            var dataBuffer = new AdHocBuffer<byte>(new byte[blocksPerProcessor * processorsCount * 8192]);
            var metadataBuffer = new AdHocBuffer<O3ERecordMetadata>(new O3ERecordMetadata[blocksPerProcessor * processorsCount]);
            var blockOffsetsBuffer = new AdHocBuffer<ulong>(new ulong[blocksPerProcessor * processorsCount]);
            var keysBuffer = new AdHocBuffer<O3EDedupeKey>(new O3EDedupeKey[blocksPerProcessor * processorsCount]);
            Task readTask = null;
            var extendedMount = (IVolumeImageReadOnlyRawMountO3EExtended)mount;
            IReadRecordsDataAndMetadataContext context = null;

            // The slave's bitmap of blocks it already holds goes into GetBlocksToSend. The
            // resulting bitmap is passed to every read as the set of blocks to read.
            IBitmap slaveBitmap = Request.RemoteReplicatedSlaveAgent.GetVolumeImageTransferredBlocks(Request.SessionId, cancellationToken);

            IBitmap blockOffsets;
            IBitmap blocksToTransfer = GetBlocksToSend(mount, slaveBitmap, out blockOffsets);

            // Run in the finally block so that a read still in flight is awaited before this
            // method returns, even on an exception. A read that did not run to completion is
            // logged.
            Action performFinalAction = () =>
                {
                    if (readTask != null)
                    {
                        readTask.ContinueWith(parent => _logger.ErrorException(readTask.Exception, "Data read task has failed"),
                            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);

                        readTask.Wait();
                    }
                };

            try
            {
                // On the first pass there is no read task yet, so only the first read is
                // scheduled. Each later pass waits for the previous read, handles its records and
                // schedules the next read.
                while (true)
                {
                    if (readTask != null)
                    {
                        //  Waiting the previous read task to complete
                        readTask.Wait();

                        //  Have we reached EOF?
                        if (context.RecordsReadLastTime == 0)
                        {
                            //  EOF
                            break;
                        }

                        //  Collect performance metrics
                        readDataFromMountCounter.RecordValue(context.RecordsReadLastTime * 8192u);

                        //  We need to split the mount data into several buffers of fixed size

                        var itemsNeeded = context.RecordsReadLastTime > blocksPerProcessor ?
                            context.RecordsReadLastTime / blocksPerProcessor : 1;

                        // Number of items for the last read's records. With 32 records per item,
                        // 70 records give 70 / 32 = 2, plus 1 for the remainder 6, so 3 items hold
                        // 32, 32 and 6 records. With 20 records the count becomes 2, but the loop
                        // breaks after the first item once nothing is left.
                        if ((context.RecordsReadLastTime % blocksPerProcessor) != 0)
                        {
                            ++itemsNeeded;
                        }

                        // Index of the next record and byte position of its data inside the local
                        // copies. Both advance after each item.
                        var blocksLeftToEnqueue = context.RecordsReadLastTime;
                        int blockOffsetsIndex = 0;
                        int blockOffsetsOffset = 0;

                        using (_diagnosticsMessageProcessor.SendCustomMessage
                            ("Creating and enqueueing '{0}' pipeline items", itemsNeeded))
                        {
                            //  Copying previously returned data on each .NET array
                            var localDataBuffer = new AdHocBuffer<byte>(new byte[blocksPerProcessor * processorsCount * 8192]);
                            // The copy is needed because the next read, scheduled right below,
                            // overwrites the shared buffers while this pass is still splitting the
                            // previous records.
                            var localMetadataBuffer = new AdHocBuffer<O3ERecordMetadata>(new O3ERecordMetadata[blocksPerProcessor * processorsCount]);
                            var localBlockOffsetsBuffer = new AdHocBuffer<ulong>(new ulong[blocksPerProcessor * processorsCount]);
                            var localKeysBuffer = new AdHocBuffer<O3EDedupeKey>(new O3EDedupeKey[blocksPerProcessor * processorsCount]);

                            // Records vary in size, so the byte count is the sum of the metadata
                            // sizes of the records read, not the record count times 8192.
                            var bytesToCopy = (uint)metadataBuffer.Block.Take((int)context.RecordsReadLastTime).Sum(x => x.RecordMetadata.Size);
                            CopyBuffer(dataBuffer, localDataBuffer, bytesToCopy, 0);
                            CopyBuffer(metadataBuffer, localMetadataBuffer, context.RecordsReadLastTime, 0);
                            CopyBuffer(blockOffsetsBuffer, localBlockOffsetsBuffer, context.RecordsReadLastTime, 0);
                            CopyBuffer(keysBuffer, localKeysBuffer, context.RecordsReadLastTime, 0);

                            //  Schedule a new read on data
                            readTask = Task.Factory.StartNew
                            (() =>
                                {
                                    extendedMount.ReadRecordsDataAndMetadata(dataBuffer, metadataBuffer, blockOffsetsBuffer,
                                        keysBuffer, null, (uint)(processorsCount * blocksPerProcessor), blocksToTransfer, ref context);
                                }, cancellationToken);

                            for (int i = 0; i < itemsNeeded; ++i)
                            {
                                VolumeImageReplicatorPipelineItemO3E item;

                                // An item is reused from the recycle queue if one is ready.
                                // Otherwise a new item is allocated while fewer than 64 exist.
                                // Only after that does the code wait for a returned item.
                                if (!inputCollection.TryTake(out item, 0, cancellationToken) &&
                                    createdItemCounter < BuffersCollectionCapacity)
                                {
                                    item = VolumeImageReplicatorPipelineItemO3E.Allocate(_bufferService);
                                    ++createdItemCounter;
                                }

                                // TryTake leaves item null when it finds none, so a null here
                                // means the allocation cap is reached and the code must block
                                // until stage three returns an item.
                                if (item == null)
                                {
                                    item = inputCollection.Take(cancellationToken);
                                }

                                var blocksAmountToCopy = blocksLeftToEnqueue > blocksPerProcessor ? blocksPerProcessor : blocksLeftToEnqueue;

                                // The byte size of this item's records. Example: sizes 100, 50 and
                                // 200 give 350 bytes, and blockOffsetsOffset then advances by 350
                                // for the next item.
                                var rawDataSize = (uint)localMetadataBuffer.Block.Skip(blockOffsetsIndex)
                                    .Take((int)blocksAmountToCopy)
                                    .Sum(x => x.RecordMetadata.Size);

                                // A recycled item still carries counts and a lookup map from its
                                // earlier use, so they are reset before the new records are copied
                                // in.
                                item.InitialBlockCount = blocksAmountToCopy;
                                item.MissingBlockCount = 0;
                                item.BlocksBufferOffsets.Clear();

                                CopyBuffer(localDataBuffer, item.InitialRawData, rawDataSize, (uint)blockOffsetsOffset);
                                CopyBuffer(localMetadataBuffer, item.InitialRecordMetadata, blocksAmountToCopy, (uint)blockOffsetsIndex);
                                CopyBuffer(localBlockOffsetsBuffer, item.BlockOffsets, blocksAmountToCopy, (uint)blockOffsetsIndex);
                                CopyBuffer(localKeysBuffer, item.Keys, blocksAmountToCopy, (uint)blockOffsetsIndex);

                                // Fills the map from block offset to the record's byte position in
                                // InitialRawData and its index in InitialRecordMetadata. Sizes
                                // 100, 50 and 200 give positions 0, 100 and 150 at indexes 0, 1
                                // and 2. Stage two needs this map after the slave's reply reorders
                                // the offsets.
                                uint runningOffset = 0;

                                for (int j = 0; j < blocksAmountToCopy; ++j)
                                {
                                    var blockOffset = item.BlockOffsets.Block[j];
                                    var metadata = item.InitialRecordMetadata.Block[j];

                                    item.RecordIds.Block[j] = metadata.RecordId;

                                    item.BlocksBufferOffsets.Add(blockOffset,
                                        new Tuple<uint, uint>(runningOffset, (uint)j));

                                    runningOffset += metadata.RecordMetadata.Size;
                                }

                                blocksLeftToEnqueue -= blocksAmountToCopy;
                                blockOffsetsIndex += (int)blocksAmountToCopy;
                                blockOffsetsOffset += (int)rawDataSize;

                                // Blocks while stage two has 16 items waiting, and throws if the
                                // pipeline is cancelled.
                                outputCollection.Add(item, cancellationToken);

                                // Needed because itemsNeeded can exceed the items actually used,
                                // as in the 20-record case.
                                if (blocksLeftToEnqueue == 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        //  The very first block read
                        readTask = Task.Factory.StartNew
                        (() =>
                            {
                                // The read stores its progress in context. The loop reads
                                // RecordsReadLastTime from context only after waiting on the read.
                                extendedMount.ReadRecordsDataAndMetadata(dataBuffer, metadataBuffer, blockOffsetsBuffer,
                                    keysBuffer, null, (uint)(processorsCount * blocksPerProcessor), blocksToTransfer, ref context);
                            }, cancellationToken);
                    }
                }
            }
            finally
            {
                // Awaits or logs the read still outstanding before stage one ends.
                performFinalAction();
            }

            _logger.Debug("ReadDataFromMount task for session '{0}' has finished.", Request.SessionId);
        }

        /// <summary>
        /// Stage two. Several items are handled in parallel. For each one, the slave is asked which
        /// records it lacks, and the raw data of those records is packed, in the slave's order,
        /// into the item's RawData and RecordMetadata.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "NegotiateMissingBlocksOnSlave",
            Justification = "This is method name")]
        private void NegotiateMissingBlocksOnSlave(BlockingCollection<VolumeImageReplicatorPipelineItemO3E> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItemO3E> outputCollection,
            CancellationToken cancellationToken,
            IPerformanceCounter blockKeysSentCounter,
            IPerformanceCounter missingBlockKeysReceivedCounter)
        {
            _logger.Debug("NegotiateMissingBlocksOnSlave task for session '{0}' has started.", Request.SessionId);

            ParallelPipelines(inputCollection, cancellationToken, item =>
                {
                    using (_diagnosticsMessageProcessor.SendCustomMessage("NegotiateMissingRecords with '{0}' records",
                                item.InitialBlockCount))
                    {
                        // The reply is read back into the same offset, id and key buffers. The
                        // returned count means that the first MissingBlockCount entries of
                        // BlockOffsets are now the missing blocks.
                        item.MissingBlockCount = NegotiateMissingRecords(item.BlockOffsets,
                            item.RecordIds, item.Keys, item.InitialBlockCount, cancellationToken);
                    }

                    blockKeysSentCounter.RecordValue(item.InitialBlockCount);
                    missingBlockKeysReceivedCounter.RecordValue(item.MissingBlockCount);

                    using (_diagnosticsMessageProcessor.SendCustomMessage("Preparing a pipeline item with '{0}' missing blocks",
                                item.MissingBlockCount))
                    using (var initialRawDataPin = item.InitialRawData.Pin())
                    using (var rawDataPin = item.RawData.Pin())
                    {
                        int rawDataOffset = 0;

                        // Packs the missing records with no gaps between them. If the slave names
                        // the records at byte positions 150 and 0, with sizes 200 and 100, RawData
                        // gets 200 bytes from position 150 followed by 100 bytes from position 0.
                        for (uint i = 0; i < item.MissingBlockCount; ++i)
                        {
                            var blockOffset = item.BlockOffsets.Block[i];
                            Debug.Assert(item.BlocksBufferOffsets.ContainsKey(blockOffset), "Sanity check");
                            var offsetAndIndex = item.BlocksBufferOffsets[blockOffset];

                            Debug.Assert((uint)item.InitialRecordMetadata.Block.Length > offsetAndIndex.Item2, "Sanity check");
                            var metadata = item.InitialRecordMetadata.Block[offsetAndIndex.Item2];

                            O3ENative.MemoryCopy(IntPtr.Add(rawDataPin.Ptr, rawDataOffset),
                                IntPtr.Add(initialRawDataPin.Ptr, (int)offsetAndIndex.Item1),
                                metadata.RecordMetadata.Size);

                            // Metadata is taken from the original index of the record in the map,
                            // not from i, because the reply has reordered the offsets.
                            item.RecordMetadata.Block[i] = DvmO3EConversion.ToDvmRecordMetadata(metadata.RecordMetadata);

                            rawDataOffset += (int)metadata.RecordMetadata.Size;
                        }
                    }

                    // Passes the item to stage three even when nothing is missing, so that
                    // progress is still reported and the item is recycled.
                    outputCollection.Add(item, cancellationToken);
                });

            _logger.Debug("NegotiateMissingBlocksOnSlave task for session '{0}' has finished.", Request.SessionId);
        }

        /// <summary>
        /// Stage-three work for one item. The item's data goes to the slave only when it has
        /// missing records, but progress is always reported, which counts records the slave already
        /// had.
        /// </summary>
        private void SendRawDataToSlave(VolumeImageReplicatorPipelineItem item, IPerformanceCounter rawBlocksSentCounter,
            Action<ulong, ulong, double> progressCallback, CancellationToken cancellationToken)
        {
            // When nothing is missing, no request is made and the rate calculator is not updated.
            if (item.MissingBlockCount > 0)
            {
                using (_diagnosticsMessageProcessor.SendCustomMessage("TransferMissingRecords with '{0}' records",
                            item.MissingBlockCount))
                using (var requestStream = new MemoryStream())
                {
                    requestStream.ExecuteWithCancelling
                    (() =>
                        {
                            // Times the serialization and the transfer together, and credits the
                            // full serialized length, so Rate reflects bytes actually sent.
                            var observationToken = _rateCalculator.StartObservation();

                            using (var writer = _readerWriterFactory.CreateStreamDataWriter(requestStream))
                            {
                                writer.Write(item.BlockOffsets, item.RecordMetadata, item.RawData, item.MissingBlockCount);
                            }

                            // The stream handed to TransferMissingRecords is the one the writer
                            // just filled. It uses the same limiter as the negotiation calls.
                            Request.RemoteReplicatedSlaveAgent.TransferMissingRecords(Request.CoreReplicationClient,
                                Request.JobId, Request.SessionId, requestStream, _speedLimiter, cancellationToken);

                            _rateCalculator.FinishObservation(observationToken, (ulong)requestStream.Length);
                        }, cancellationToken);
                }
            }
            rawBlocksSentCounter.RecordValue(item.MissingBlockCount);

            // Progress is counted as 8192 bytes per record. With 64 records read and 5 missing,
            // the callback gets 524,288 bytes and 40,960 bytes.
            var dataSentTotalInBytes = item.InitialBlockCount * 8192ul;
            var dataSentFromSeedInBytes = item.MissingBlockCount * 8192ul;

            progressCallback(dataSentTotalInBytes, dataSentFromSeedInBytes, _rateCalculator.Rate);
        }

        /// <summary>
        /// Disposes the item if the action throws and then rethrows, so an item that never reaches
        /// the next queue does not stay undisposed.
        /// </summary>
        private static void DoActionWithItem(IDisposable item, Action action)
        {
            try
            {
                action();
            }
            catch
            {
                if (item != null)
                {
                    item.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Runs itemAction on items consumed from collection, with at most
        /// Request.NumberParallelPipelines running at once. It returns when the collection is
        /// completed and empty, or throws once the token is cancelled.
        /// </summary>
        private void ParallelPipelines(BlockingCollection<VolumeImageReplicatorPipelineItemO3E> collection,
            CancellationToken cancellationToken, Action<VolumeImageReplicatorPipelineItemO3E> itemAction)
        {
            var options = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = (int)Request.NumberParallelPipelines,
            };

            // GetConsumingEnumerable removes each item as it is handed out, so every item goes to
            // exactly one worker.
            var itemsCollectionPartitioner = Partitioners.SingleItemPartitioner.Create(collection.GetConsumingEnumerable(cancellationToken));

            Parallel.ForEach(itemsCollectionPartitioner,
                options, (item) =>
                {
                    var localItem = item;
                    DoActionWithItem(localItem, () => itemAction(localItem));
                });
        }

        /// <summary>
        /// Serializes the offsets, ids and keys of recordCount records, posts them to the slave and
        /// reads its reply into the same three buffers. It returns the count the reader reports,
        /// which callers use as the number of missing records.
        /// </summary>
        private uint NegotiateMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys,
            uint recordCount, CancellationToken cancellationToken)
        {
            using (var requestStream = new MemoryStream())
            {
                return requestStream.ExecuteWithCancelling
                (() =>
                    {
                        using (var writer = _readerWriterFactory.CreateStreamMetadataWriter(requestStream))
                        {
                            writer.Write(blockOffsets, recordIds, keys, recordCount);
                        }

                        // The writer leaves the stream positioned at its end, so it is rewound
                        // before being sent as the request body.
                        requestStream.Seek(0, SeekOrigin.Begin);

                        using (var response = Request.RemoteReplicatedSlaveAgent.NegotiateMissingRecords
                            (Request.CoreReplicationClient, Request.JobId, Request.SessionId, requestStream, _speedLimiter,
                                cancellationToken))
                        {
                            // The whole reply body is read into memory before it is parsed.
                            using (var responseStream = new MemoryStream(response.Content.ReadAsByteArray()))
                            {
                                return responseStream.ExecuteWithCancelling
                                (() =>
                                    {
                                        using (var reader = _readerWriterFactory.CreateStreamMetadataReader(responseStream))
                                        {
                                            return reader.Read(blockOffsets, recordIds, keys);
                                        }
                                    }, cancellationToken);
                            }
                        }
                    }, cancellationToken);
            }
        }

        /// <summary>
        /// Cancels the shared source once. Later calls from other failing stages only log that
        /// cancellation was already requested.
        /// </summary>
        private void CancelAllWorkerTasks()
        {
            lock (_cancellationTokenSourceLock)
            {
                if (_linkedCancellationTokenSource.IsCancellationRequested)
                {
                    _logger.Debug("Cancellation of all worker tasks of volume image sender is already requested for session '{0}'.", Request.SessionId);
                    return;
                }
                _logger.Debug("Cancelling all worker tasks of volume image sender for session '{0}'.", Request.SessionId);
                _linkedCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Collects the exceptions of every stage and, if any real error remains, logs it and
        /// throws it as one AggregateException.
        /// </summary>
        private void ThrowIfErrorOccured(IEnumerable<AggregateException> taskExceptions)
        {
            if (!taskExceptions.Any())
            {
                return;
            }

            var innerExceptions = taskExceptions.SelectMany(aggregateException => aggregateException.Flatten().InnerExceptions,
                (aggregateException, innerException) => innerException).ToList();

            //  If only linked cancellation requested means that the other worker task has failed,
            //  so we remove OperationCanceledException instance from the collection
            if (IsLinkedCancalletionRequestedOnly())
            {
                // An internal cancellation without an outside one means some stage failed and the
                // others were stopped, so their OperationCanceledExceptions are dropped and only
                // the failure is reported.
                innerExceptions.RemoveAll(ex => ex is OperationCanceledException);
            }

            if (innerExceptions.Any())
            {
                var aggregateException = new AggregateException(innerExceptions);
                _logger.ErrorException(aggregateException, "Replication process has failed");
                throw aggregateException;
            }
        }

        /// <summary>
        /// True only while the shared source is cancelled but the caller's token is not, meaning
        /// the cancellation came from inside the pipeline.
        /// </summary>
        private bool IsLinkedCancalletionRequestedOnly()
        {
            return _linkedCancellationTokenSource != null && _linkedCancellationTokenSource.IsCancellationRequested && !_cancellationToken.IsCancellationRequested;
        }

        /// <summary>
        /// Copies elementsCounts elements of TSource, starting elementOffsetInSource elements into
        /// the source, to the start of dest. Both buffers are pinned for the native copy. The
        /// offset applies only to the source.
        /// </summary>
        private static void CopyBuffer<TSource, TDest>(IBuffer<TSource> source, IBuffer<TDest> dest, uint elementsCounts, uint elementOffsetInSource)
            where TSource : struct
            where TDest : struct
        {
            // Compares byte sizes, so the element types may differ. The check runs only in debug
            // builds.
            Debug.Assert(elementsCounts * Marshal.SizeOf(typeof(TSource)) <= dest.Length * Marshal.SizeOf(typeof(TDest)),
                "Size check");
            using (var srcPin = source.Pin())
            using (var destPin = dest.Pin())
            {
                var elementSize = Marshal.SizeOf(typeof(TSource));
                // The offset and length are in bytes. For a byte source with offset 350 and count
                // 200, it copies bytes 350 to 549 of the source to bytes 0 to 199 of dest.
                O3ENative.MemoryCopy(destPin.Ptr, IntPtr.Add(srcPin.Ptr, (int)(elementSize * elementOffsetInSource)), (uint)(elementsCounts * elementSize));
            }
        }
    }
}
