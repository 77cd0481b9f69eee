/*
 * Replicates a mounted volume image to a remote slave through a five-stage producer/consumer
 * pipeline built from bounded BlockingCollections. The first stage fills reusable containers with
 * (block offset, record id) pairs. Later stages read block keys, ask the slave which records it
 * lacks, read the raw data of those records and transfer it. The send stage returns each container
 * to a recycling queue that the first stage draws from, so memory is capped at a fixed number of
 * containers. A failing stage cancels every stage through a shared linked cancellation source, and
 * one continuation gathers the errors, disposes leftover containers and reports the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Http;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// Sender variant that negotiates missing records with the slave before transferring raw data;
    /// all pipeline state lives for the length of one SendIt call.
    /// </summary>
    public sealed class VolumeImageSenderDvm : VolumeImageSenderBase
    {
        #region Private Fields

        /// <summary>
        /// Bound on each inter-stage queue, so a fast stage blocks on Add once 16 containers are
        /// waiting for the next stage.
        /// </summary>
        private const int CollectionCapacity = 16;
        /// <summary>
        /// Used both as the bound of the recycling queue and as the most containers the generator
        /// stage will ever allocate, so at most 64 containers exist per send.
        /// </summary>
        private const int BuffersCollectionCapacity = 64;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IReplicatedRecordReaderWriterFactory _readerWriterFactory;
        private readonly IBufferService _bufferService;

        /// <summary>
        /// One limiter shared by every negotiate and transfer request, including those issued
        /// concurrently by parallel pipelines.
        /// </summary>
        private readonly ISpeedLimiter _speedLimiter;

        /// <summary>
        /// Guards _linkedCancellationTokenSource and _cancellationToken, which are read by
        /// continuations on pool threads while SendIt creates and later disposes the source.
        /// </summary>
        private readonly object _cancellationTokenSourceLock;

        /// <summary>
        /// Collects per-request timings from the concurrent send calls; its Rate is passed to the
        /// progress callback.
        /// </summary>
        private readonly MultithreadTaskRateCalculator _rateCalculator;

        /// <summary>
        /// Caller's token, kept so ThrowIfErrorOccured can tell caller cancellation from
        /// cancellation raised internally after a stage failure.
        /// </summary>
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Linked to the caller's token and cancelled by CancelAllWorkerTasks; it is null outside
        /// SendIt, which CancelAllWorkerTasks treats as "already finished".
        /// </summary>
        private CancellationTokenSource _linkedCancellationTokenSource;

        #endregion // Private Fields

        #region Constructor(s)

        public VolumeImageSenderDvm(IReplicatedRecordReaderWriterFactory readerWriterFactory,
            IBufferService bufferService,
            VolumeImageSenderRequest request)
            : base(request)
        {
            _readerWriterFactory = readerWriterFactory;
            _bufferService = bufferService;

            // Built once from the request, so the transfer speed cap covers the whole session
            // rather than each request.
            _speedLimiter = new SpeedLimiter(request.MaxTransferSpeed);

            _rateCalculator = new MultithreadTaskRateCalculator();
            _cancellationTokenSourceLock = new object();
        }

        #endregion // Constructor(s)

        #region VolumeImageSenderBase Members

        /// <summary>
        /// Runs the whole pipeline synchronously; it returns once every stage has ended, and throws
        /// if a stage failed or the operation was cancelled.
        /// </summary>
        public override void SendIt(CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback)
        {
            #region Mount volume image RAW

            // The read-only transfer lock stays held until all stages finish, because the stages
            // keep reading through the mount created below.
            using (Request.VolumeImage.LockImage(
                VolumeImageLockPurposeFlags.VolumeImageTransferOperation | VolumeImageLockPurposeFlags.ReadOnly))
            {
                using (IVolumeImageReadOnlyRawMount mount = Request.VolumeImage.MountReadOnlyRaw())
                {
                    #region Initialize performance logger

                    using (IPerformanceLogger performanceLogger =
                        _logger.CreatePerformanceLogger("replication.{0}.volumeImageSender",
                                                        Request.VolumeImage.DisplayName))
                    {
                        // Continuation that completes after all five stages; waiting on it is the
                        // only join point for the pipeline.
                        Task workerTasksExitCode;

                        // Tasks are started while the lock is held, so a stage that fails at once
                        // runs CancelAllWorkerTasks only after the linked source has been
                        // assigned.
                        lock (_cancellationTokenSourceLock)
                        {
                            _cancellationToken = cancellationToken;

                            _linkedCancellationTokenSource = cancellationToken.CreateLinkedSource();

                            // Only the combined exit task is used here; the individual stage tasks
                            // come back through out parameters and are not awaited separately.
                            workerTasksExitCode = InitializeWorkerTasks(
                                _linkedCancellationTokenSource.Token,
                                progressCallback,
                                mount,
                                performanceLogger,
                                out Task generateIndexEntriesBlocksTask,
                                out Task readKeysTask,
                                out Task negotiateMissingBlocksTask,
                                out Task readRawDataForMissingBlocksTask,
                                out Task sendRawDataToSlaveTask);
                        }

                        try
                        {
                            // Wait wraps whatever the exit continuation throws (an
                            // AggregateException or OperationCanceledException) in an
                            // AggregateException for the caller.
                            workerTasksExitCode.Wait();
                        }
                        finally
                        {
                            lock (_cancellationTokenSourceLock)
                            {
                                // Disposing and clearing under the lock means a continuation
                                // arriving late sees null and only logs a warning instead of
                                // cancelling a disposed source.
                                if (_linkedCancellationTokenSource != null)
                                {
                                    _linkedCancellationTokenSource.Dispose();
                                    _linkedCancellationTokenSource = null;
                                }
                            }
                        }
                    }

                    #endregion // Initialize performance logger
                }
            }

            #endregion // Mount volume image RAW
        }

        #endregion // VolumeImageSenderBase Members

        #region Private Methods

        /// <summary>
        /// Wires the stages together and returns the task that finalizes them. Each stage gets two
        /// continuations: one cancels all stages if it did not run to completion, and the other
        /// marks its output queue complete when it succeeds, so the next stage's consuming loop
        /// ends once the queue drains.
        /// </summary>
        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "SendRawDataToSlave",
            Justification = "This is method name")]
        [SuppressMessage("Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Not a time for refactoring.")]
        private Task InitializeWorkerTasks(
            CancellationToken cancellationToken,
            Action<ulong, ulong, double> progressCallback,
            IVolumeImageReadOnlyRawMount mount,
            IPerformanceLogger performanceLogger,
            out Task generateIndexEntriesBlocksTask,
            out Task readKeysTask,
            out Task negotiateMissingBlocksTask,
            out Task readRawDataForMissingBlocksTask,
            out Task sendRawDataToSlaveTask)
        {
            CreatePerformanceCounters(performanceLogger, out IPerformanceCounter readKeysForBlockCounter, out IPerformanceCounter blockKeysSentCounter,
                out IPerformanceCounter missingBlockKeysReceivedCounter, out IPerformanceCounter rawBlocksReadCounter,
                out IPerformanceCounter rawBlocksSentCounter);

            // Recycling queue that carries sent containers back from the last stage to the
            // generator.
            BlockingCollection<VolumeImageReplicatorPipelineItem> buffersCollection = new BlockingCollection<VolumeImageReplicatorPipelineItem>(BuffersCollectionCapacity);

            InitializeCollections(out BlockingCollection<VolumeImageReplicatorPipelineItem> indexEntriesCollection,
                out BlockingCollection<VolumeImageReplicatorPipelineItem> keysCollection, out BlockingCollection<VolumeImageReplicatorPipelineItem> missingBlocksCollection,
                out BlockingCollection<VolumeImageReplicatorPipelineItem> rawDataBlocksCollection);

            #region Generate indexes

            // LongRunning gives each stage its own thread, because every stage blocks on queue
            // Take/Add for most of its life.
            generateIndexEntriesBlocksTask = Task.Factory.StartNew(
                        () => GenerateVolumeImageIndexEntriesBlocks(
                            mount, buffersCollection, indexEntriesCollection, cancellationToken), cancellationToken,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default);

                // Runs when the stage faults or is cancelled, which stops every other stage that
                // is blocked on the shared token.
                generateIndexEntriesBlocksTask.ContinueWith(antecedent => CancelAllWorkerTasks(),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
                // Only on success, so downstream stages still drain the queue fully before they
                // finish.
                generateIndexEntriesBlocksTask.ContinueWith(antecedent => indexEntriesCollection.CompleteAdding(),
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);

                #endregion // GenerateVolumeImageIndexEntriesBlocks

                #region Read keys

                readKeysTask = Task.Factory.StartNew(
                        () => ReadKeysForBlocks(
                            mount, indexEntriesCollection, keysCollection, cancellationToken, readKeysForBlockCounter), cancellationToken,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default);

                readKeysTask.ContinueWith(antecedent => CancelAllWorkerTasks(),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
                readKeysTask.ContinueWith(antecedent => keysCollection.CompleteAdding(),
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);

                #endregion // Read keys

                #region Negotiate missing blocks on slave

                negotiateMissingBlocksTask = Task.Factory.StartNew(
                        () => NegotiateMissingBlocksOnSlave(
                            keysCollection, missingBlocksCollection,
                            cancellationToken, blockKeysSentCounter, missingBlockKeysReceivedCounter), cancellationToken, TaskCreationOptions.LongRunning,
                        TaskScheduler.Default);

                negotiateMissingBlocksTask.ContinueWith(antecedent => CancelAllWorkerTasks(),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
                negotiateMissingBlocksTask.ContinueWith(antecedent => missingBlocksCollection.CompleteAdding(),
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);

                #endregion // Negotiate missing blocks on slave

                #region Read raw date for missing blocks

                readRawDataForMissingBlocksTask = Task.Factory.StartNew(
                        () => ReadRawDataForMissingBlocks(
                            missingBlocksCollection, rawDataBlocksCollection, 
                            mount, cancellationToken, rawBlocksReadCounter), cancellationToken, TaskCreationOptions.LongRunning,
                        TaskScheduler.Default);

                readRawDataForMissingBlocksTask.ContinueWith(antecedent => CancelAllWorkerTasks(),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
                readRawDataForMissingBlocksTask.ContinueWith(antecedent => rawDataBlocksCollection.CompleteAdding(),
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);

                #endregion // Read Raw Data for Missing Blocks

                #region Send raw data

                sendRawDataToSlaveTask = Task.Factory.StartNew(
                () =>
                {
                    _logger.Debug("SendRawDataToSlave task for session '{0}' has started.", Request.SessionId);
                    // Items are sent concurrently, and each sent container is pushed back for
                    // reuse; if Add throws on cancellation, DoActionWithItem disposes the
                    // container instead.
                    ParallelPipelines(rawDataBlocksCollection, cancellationToken, item =>
                    {
                        SendRawDataToSlave(item, rawBlocksSentCounter, progressCallback, cancellationToken);
                        buffersCollection.Add(item, cancellationToken);
                    });
                    _logger.Debug("SendRawDataToSlave task for session '{0}' has finished.", Request.SessionId);
                },
                cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // Completing the recycling queue on success matters only for the final cleanup; the
            // generator has already finished by then.
            sendRawDataToSlaveTask.ContinueWith(antecedent => buffersCollection.CompleteAdding(),
             TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled |
             TaskContinuationOptions.ExecuteSynchronously);
                sendRawDataToSlaveTask.ContinueWith(antecedent => CancelAllWorkerTasks(),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);

                #endregion // Send raw data

                #region Wait and cleanup

                // Order here has no meaning for the continuation, which inspects all antecedents
                // together.
                var workerTasks = new[] { generateIndexEntriesBlocksTask, readKeysTask, negotiateMissingBlocksTask, readRawDataForMissingBlocksTask, sendRawDataToSlaveTask };

                // Runs whatever the outcome, because ContinueWhenAll fires after every stage has
                // finished, faulted or been cancelled.
                Task workerTasksExitCode = Task.Factory.ContinueWhenAll(
                    workerTasks,
                    (Task[] antecedents) =>
                    {
                        // CompleteAdding on every queue is required before enumerating them below;
                        // queues completed earlier by a continuation are completed again without
                        // effect.
                        FinalizeCollections(buffersCollection, indexEntriesCollection, keysCollection, missingBlocksCollection, rawDataBlocksCollection);

                        // Dispose all remaining items
                        EmptyCollections(buffersCollection, indexEntriesCollection, keysCollection, missingBlocksCollection, rawDataBlocksCollection);

                        // At this point all tasks would be done
                        // Throw exception in case any of them failed
                        ThrowIfErrorOccured(antecedents.Where(a => a.Exception != null).Select(a => a.Exception));

                        // If not failed, check if at least one was cancelled
                        if (antecedents.Any(a => a.Status == TaskStatus.Canceled))
                        {
                            // Only reached when no non-cancellation error remains, e.g. every
                            // stage was cancelled by the caller's token without throwing another
                            // exception.
                            throw new OperationCanceledException();
                        }
                    });

                #endregion // Wait and cleanup

            return workerTasksExitCode;
        }

        /// <summary>
        /// Four bounded queues in pipeline order: index entries, keys, missing blocks, raw data.
        /// </summary>
        private static void InitializeCollections(out BlockingCollection<VolumeImageReplicatorPipelineItem> indexEntriesCollection, out BlockingCollection<VolumeImageReplicatorPipelineItem> keysCollection,
            out BlockingCollection<VolumeImageReplicatorPipelineItem> missingBlocksCollection, out BlockingCollection<VolumeImageReplicatorPipelineItem> rawDataBlocksCollection)
        {
            indexEntriesCollection = new BlockingCollection<VolumeImageReplicatorPipelineItem>(CollectionCapacity);
            keysCollection = new BlockingCollection<VolumeImageReplicatorPipelineItem>(CollectionCapacity);
            missingBlocksCollection = new BlockingCollection<VolumeImageReplicatorPipelineItem>(CollectionCapacity);
            rawDataBlocksCollection = new BlockingCollection<VolumeImageReplicatorPipelineItem>(CollectionCapacity);
        }

        /// <summary>
        /// Disposes containers still held in the queues after the pipeline stops; the foreach
        /// enumerates each queue's current contents without removing them.
        /// </summary>
        private static void EmptyCollections(params BlockingCollection<VolumeImageReplicatorPipelineItem>[] collections)
        {
            foreach (BlockingCollection<VolumeImageReplicatorPipelineItem> collection in collections)
            {
                foreach (VolumeImageReplicatorPipelineItem item in collection)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Prevents any further Add on every queue, which the later enumeration in EmptyCollections
        /// relies on.
        /// </summary>
        private static void FinalizeCollections(params BlockingCollection<VolumeImageReplicatorPipelineItem>[] collections)
        {
            foreach (BlockingCollection<VolumeImageReplicatorPipelineItem> collection in collections)
            {
                collection.CompleteAdding();
            }
        }

        /// <summary>
        /// Counters for each stage; the values recorded are record counts per container, not bytes.
        /// </summary>
        private static void CreatePerformanceCounters(IPerformanceLogger performanceCounter, 
            out IPerformanceCounter readKeysForBlockCounter, out IPerformanceCounter blockKeysSentCounter, out IPerformanceCounter missingBlockKeysReceivedCounter,
            out IPerformanceCounter rawBlocksReadCounter, out IPerformanceCounter rawBlocksSentCounter)
        {
            readKeysForBlockCounter = performanceCounter.CreateCounter(
                "block keys read",
                "block keys",
                CounterFlags.ConsoleOutput | CounterFlags.LogOutput | CounterFlags.EventLogOutput);

            blockKeysSentCounter = performanceCounter.CreateCounter(
                "block keys sent",
                "block keys",
                CounterFlags.ConsoleOutput | CounterFlags.LogOutput | CounterFlags.EventLogOutput);

            missingBlockKeysReceivedCounter = performanceCounter.CreateCounter(
                "missing block keys received",
                "block keys",
                CounterFlags.ConsoleOutput | CounterFlags.LogOutput | CounterFlags.EventLogOutput);

            rawBlocksReadCounter = performanceCounter.CreateCounter(
                "missing raw blocks read",
                "blocks",
                CounterFlags.ConsoleOutput | CounterFlags.LogOutput | CounterFlags.EventLogOutput);

            rawBlocksSentCounter = performanceCounter.CreateCounter(
                "missing raw blocks sent",
                "blocks",
                CounterFlags.ConsoleOutput | CounterFlags.LogOutput | CounterFlags.EventLogOutput);
        }

        /// <summary>
        /// First stage. It asks the slave which blocks it already holds, picks the pairs to send,
        /// and packs them into containers of up to RecordsPerBuffer entries. Containers are reused
        /// from the recycling queue when available, and new ones are allocated only until 64 exist.
        /// If there are no pairs, no container is produced and the stage completes normally.
        /// </summary>
        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "GenerateVolumeImageIndexEntriesBlocks",
            Justification = "This is method name")]
        private void GenerateVolumeImageIndexEntriesBlocks(IVolumeImageReadOnlyRawMount mount,
            BlockingCollection<VolumeImageReplicatorPipelineItem> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItem> outputCollection,
            CancellationToken cancellationToken)
        {
            _logger.Debug("GenerateVolumeImageIndexEntriesBlocks task for session '{0}' has started", Request.SessionId);

            // Container, currently filled within this task
            VolumeImageReplicatorPipelineItem currentContainer = null;

            // Number of indexes per buffer controls used memory
            uint maxCapacity = _bufferService.RecordsPerBuffer;

            // Number of allocated containers
            int containerCounter = 0;

            try
            {
                // Get slave transfered blocks
                IBitmap slaveTransferedBlocks = Request.RemoteReplicatedSlaveAgent.GetVolumeImageTransferredBlocks(Request.SessionId, cancellationToken);

                // Each pair is stored with Item1 as block offset and Item2 as record id.
                IEnumerable<Tuple<ulong, ulong>> blocksToSend;

                // Check whether we have slave transferred blocks
                if ((slaveTransferedBlocks != null) && (slaveTransferedBlocks.Count > 0))
                {
                    // Xoring
                    IBitmap referenceBitmapForNotChangedBlocks;
                    IBitmap blocksToSendBitmap = GetBlocksToSend(mount, slaveTransferedBlocks, out referenceBitmapForNotChangedBlocks);

                    blocksToSend = BitmapManipulationHelper.EnumerateEntries(mount, blocksToSendBitmap, referenceBitmapForNotChangedBlocks);
                }
                else
                {
                    // None blocks found, plain sending
                    blocksToSend = mount.GetIndexEntries();
                }

                // Enumerating
                foreach (Tuple<ulong, ulong> index in blocksToSend)
                {
                    // Checked for each pair so a long enumeration stops promptly even while no
                    // queue operation is blocking.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Initialize new container if empty
                    if (currentContainer == null)
                    {
                        // Non blocking take
                        if (!inputCollection.TryTake(out currentContainer, 0, cancellationToken) && (containerCounter < BuffersCollectionCapacity))
                        {
                            currentContainer = VolumeImageReplicatorPipelineItem.Allocate(_bufferService);

                            containerCounter++;
                        }

                        // Try again blocking
                        if (currentContainer == null)
                        {
                            // Reached when the cap is hit, so the stage waits until the send stage
                            // returns a container.
                            currentContainer = inputCollection.Take(cancellationToken);
                        }

                        // Initialize
                        currentContainer.InitialBlockCount = 0;
                    }

                    // Add entries
                    currentContainer.BlockOffsets.Block[currentContainer.BlockOffsets.StartingOffset + currentContainer.InitialBlockCount] = index.Item1;
                    // Item2 goes into RecordIds at the same slot used for BlockOffsets, keeping
                    // offsets and ids paired by index.
                    currentContainer.RecordIds.Block[currentContainer.RecordIds.StartingOffset + currentContainer.InitialBlockCount] = index.Item2;

                    // InitialBlockCount doubles as the write position; for example, after 3 pairs
                    // the next one goes to StartingOffset + 3.
                    currentContainer.InitialBlockCount++;

                    // Send container if full
                    if (currentContainer.InitialBlockCount == maxCapacity)
                    {
                        outputCollection.Add(currentContainer, cancellationToken);

                        // Allocate new container
                        currentContainer = null;
                    }
                }

                // Send unfilled container
                if (currentContainer != null)
                {
                    // The last container may hold fewer entries; downstream stages use
                    // InitialBlockCount rather than the buffer size.
                    outputCollection.Add(currentContainer, cancellationToken);

                    // Allocate new container
                    currentContainer = null;
                }
            }
            catch (Exception exc)
            {
                // Only the container still being filled is disposed here; containers already added
                // to a queue are disposed by later stages or by EmptyCollections.
                if (currentContainer != null)
                {
                    // Dispose non-sendable container
                    currentContainer.Dispose();
                }

                _logger.ErrorException(exc, "GenerateVolumeImageIndexEntriesBlocks task for session '{0}' has failed.", Request.SessionId);

                // Rethrowing faults the task, which triggers CancelAllWorkerTasks through the
                // continuation.
                throw;
            }
            finally
            {
                _logger.Debug("GenerateVolumeImageIndexEntriesBlocks task for session '{0}' has finished.", Request.SessionId);
            }
        }

        /// <summary>
        /// Second stage: reads a key for each record id in a container, in parallel across
        /// containers, and forwards the container.
        /// </summary>
        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "ReadKeysForBlocks",
            Justification = "This is method name")]
        private void ReadKeysForBlocks(IVolumeImageReadOnlyRawMount mount,
            BlockingCollection<VolumeImageReplicatorPipelineItem> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItem> outputCollection,
            CancellationToken cancellationToken,
            IPerformanceCounter readKeysForBlockCounter)
        {
            _logger.Debug("ReadKeysForBlocks task for session '{0}' has started.", Request.SessionId);

            #region Process collection items

            // The read is started and then waited on synchronously, so each parallel worker
            // handles one container at a time.
            ParallelPipelines(inputCollection, cancellationToken, item =>
            {
                // Calculate
                Task task = mount.StartReadKeys(item.RecordIds, item.Keys, item.InitialBlockCount);

                // Wait
                task.Wait();

                // Records the number of keys read for this container, which equals its entry
                // count.
                readKeysForBlockCounter.RecordValue(item.InitialBlockCount);

                outputCollection.Add(item, cancellationToken);
            });

            #endregion // Process collection items

            _logger.Debug("ReadKeysForBlocks task for session '{0}' has finished.", Request.SessionId);
        }

        /// <summary>
        /// Third stage: sends each container's offsets, ids and keys to the slave and stores how
        /// many records the slave reports missing.
        /// </summary>
        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "NegotiateMissingBlocksOnSlave",
            Justification = "This is method name")]
        private void NegotiateMissingBlocksOnSlave(
            BlockingCollection<VolumeImageReplicatorPipelineItem> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItem> outputCollection,
            CancellationToken cancellationToken,
            IPerformanceCounter blockKeysSentCounter,
            IPerformanceCounter missingBlockKeysReceivedCounter)
        {
            _logger.Debug("NegotiateMissingBlocksOnSlave task for session '{0}' has started.", Request.SessionId);

            #region Process collection items

            ParallelPipelines(inputCollection, cancellationToken, item =>
            {
                #region  Send keys to target and receive list of missing blocks addresses

                // Calculate
                item.MissingBlockCount = NegotiateMissingRecords(item.BlockOffsets, item.RecordIds, item.Keys, item.InitialBlockCount, cancellationToken);

                #endregion // NegotiateMissingBlocks

                blockKeysSentCounter.RecordValue(item.InitialBlockCount);
                // A count of zero is valid and means the slave needs nothing from this container.
                missingBlockKeysReceivedCounter.RecordValue(item.MissingBlockCount);

                outputCollection.Add(item, cancellationToken);
            });

            #endregion // Process collection items

            _logger.Debug("NegotiateMissingBlocksOnSlave task for session '{0}' has finished.", Request.SessionId);
        }

        /// <summary>
        /// Fourth stage: reads raw record data and metadata for the first MissingBlockCount record
        /// ids of each container.
        /// </summary>
        [SuppressMessage("Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "ReadRawDataForMissingBlocks",
            Justification = "This is method name")]
        private void ReadRawDataForMissingBlocks(
            BlockingCollection<VolumeImageReplicatorPipelineItem> inputCollection,
            BlockingCollection<VolumeImageReplicatorPipelineItem> outputCollection,
            IVolumeImageReadOnlyRawMount mount,
            CancellationToken cancellationToken, IPerformanceCounter rawBlocksReadCounter)
        {
            _logger.Debug("ReadRawDataForMissingBlocks task for session '{0}' has started.", Request.SessionId);

            #region Process collection items

            ParallelPipelines(inputCollection, cancellationToken, item =>
            {

                // Containers with nothing missing skip the read but are still forwarded, so they
                // reach the send stage and get recycled.
                if (item.MissingBlockCount != 0)
                {

                    // Calculate
                    Task<uint> task = mount.StartReadRawRecords(item.RawData, item.RecordIds, item.RecordMetadata, item.MissingBlockCount);

                    // Wait
                    task.Wait();

                    rawBlocksReadCounter.RecordValue(item.MissingBlockCount);

                }


                // Forwarded whether or not a read happened, keeping every container flowing to the
                // recycling queue.
                outputCollection.Add(item, cancellationToken);
            }); 

            #endregion // Process collection items

            _logger.Debug("ReadRawDataForMissingBlocks task for session '{0}' has finished.", Request.SessionId);
        }

        /// <summary>
        /// Transfers one container's missing records, then reports progress. When MissingBlockCount
        /// is 0, no request is made, but progress is still reported for the container's entries.
        /// </summary>
        private void SendRawDataToSlave(VolumeImageReplicatorPipelineItem item, IPerformanceCounter rawBlocksSentCounter,
                                Action<ulong, ulong, double> progressCallback, CancellationToken cancellationToken)
        {

            #region  Send missing blocks to target server

            if (item.MissingBlockCount != 0)
            {
                using (MemoryStream requestStream = new MemoryStream())
                {
                    requestStream.ExecuteWithCancelling(() =>
                    {
                        // The observation spans serialization and transfer, and it is closed with
                        // the request size, so Rate reflects bytes over elapsed time across
                        // concurrent sends.
                        ObservationToken observationToken = _rateCalculator.StartObservation();

                        // The writer is disposed before sending, so its output is complete in the
                        // stream.
                        using (IReplicatedRecordDataWriter writer = _readerWriterFactory.CreateStreamDataWriter(requestStream))
                        {
                            writer.Write(item.BlockOffsets, item.RecordMetadata, item.RawData, item.MissingBlockCount);
                        }

                        // Send

                        Request.RemoteReplicatedSlaveAgent.TransferMissingRecords(Request.CoreReplicationClient, Request.JobId, Request.SessionId, requestStream, _speedLimiter, cancellationToken);

                        // Reached only when the transfer returns normally; a thrown transfer
                        // leaves this observation unfinished.
                        _rateCalculator.FinishObservation(observationToken, (ulong)requestStream.Length);
                    }, cancellationToken);
                }
            }
            #endregion // SendMissingRawBlocks

            // Records 0 for containers that needed no transfer.
            rawBlocksSentCounter.RecordValue(item.MissingBlockCount);

            // Both values are entry counts scaled by 8192; for example, 100 entries with 40
            // missing report 819200 and 327680.
            ulong sentBlocks = (item.InitialBlockCount * 8192ul);
            ulong missedBlocks = (item.MissingBlockCount * 8192ul);

            progressCallback(
                    sentBlocks,
                    missedBlocks,
                    _rateCalculator.Rate);

        }

        /// <summary>
        /// Disposes the container if the action throws, then rethrows so the enclosing
        /// Parallel.ForEach fails.
        /// </summary>
        private static void DoActionWithItem(IDisposable item, Action action)
        {
            try
            {
                // Every action passed in ends with a queue Add, so a throw means the container was
                // never handed on and is still owned here.
                action();
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
            {
                // Dispose container on exception
                if (item != null)
                {
                    item.Dispose();
                }

                throw;
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Shared consumer loop for stages two to five: takes items from the queue until it is
        /// completed and drained, running itemAction on up to NumberParallelPipelines items at
        /// once, so output order can differ from input order.
        /// </summary>
        private void ParallelPipelines(BlockingCollection<VolumeImageReplicatorPipelineItem> collection, CancellationToken cancellationToken,
            Action<VolumeImageReplicatorPipelineItem> itemAction)
        {
            ParallelOptions parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = (int)Request.NumberParallelPipelines
            };

            // The single-item partitioner hands each worker one item at a time, so items are not
            // held back in chunks while the blocking enumerable waits for more input.
            var inputConsumer = SingleItemPartitioner.Create(collection.GetConsumingEnumerable(cancellationToken));

            #region Start to process from input collection

            // Cancellation through parallelOptions or the consuming enumerable ends the loop with
            // OperationCanceledException.
            Parallel.ForEach(inputConsumer, parallelOptions, item =>
            {
                var localItem = item;
                DoActionWithItem(localItem, () => itemAction(localItem));
            });

            #endregion // Start to process from input collection
        }

        /// <summary>
        /// Serializes offsets, ids and keys for recordCount entries, sends them to the slave, and
        /// reads the reply back into the same three buffers. Returns the number of records the
        /// slave lacks.
        /// </summary>
        private uint NegotiateMissingRecords(IBuffer<ulong> blockOffsets, IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount, CancellationToken cancellationToken)
        {
            using (MemoryStream requestStream = new MemoryStream())
            {
                return requestStream.ExecuteWithCancelling(() =>
                {
                    using (IReplicatedRecordMetadataWriter writer = _readerWriterFactory.CreateStreamMetadataWriter(requestStream))
                    {
                        writer.Write(blockOffsets, recordIds, keys, recordCount);
                    }

                    // Seek to begin
                    requestStream.Seek(0, SeekOrigin.Begin);

                    var response = Request.RemoteReplicatedSlaveAgent.NegotiateMissingRecords(Request.CoreReplicationClient, Request.JobId, Request.SessionId, requestStream, _speedLimiter, cancellationToken);

                    uint missingRecordCount;
                    // Disposing the response releases it only after its body has been copied into
                    // the memory stream.
                    using (HttpResponseMessage httpResponseMessage = response)
                    {
                        using (MemoryStream responseStream = new MemoryStream(httpResponseMessage.Content.ReadAsByteArray()))
                        {
                            missingRecordCount = responseStream.ExecuteWithCancelling(() =>
                            {
                                using (IReplicatedRecordMetadataReader reader = _readerWriterFactory.CreateStreamMetadataReader(responseStream))
                                {
                                    // The reader writes into the caller's buffers in place,
                                    // replacing the entries that were just sent.
                                    return reader.Read(blockOffsets, recordIds, keys);
                                }
                            }, cancellationToken);
                        }

                    }

                    return missingRecordCount;
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Cancels the linked source once; repeat calls only log. It is safe to call from several
        /// failing continuations at the same time because of the lock.
        /// </summary>
        private void CancelAllWorkerTasks()
        {
            lock (_cancellationTokenSourceLock)
            {
                // Cancel through the linked cancellation token source if assigned
                if (_linkedCancellationTokenSource != null)
                {
                    // Several stages often fail together after the first cancellation, so this
                    // path is expected and only logged.
                    if (_linkedCancellationTokenSource.IsCancellationRequested)
                    {
                        _logger.Debug("Cancellation of all worker tasks of volume image sender is already requested for session '{0}'.", Request.SessionId);

                        return;
                    }

                    _logger.Debug("Cancelling all worker tasks of volume image sender for session '{0}'.", Request.SessionId);
                    _linkedCancellationTokenSource.Cancel();
                }
                else
                {
                    // Happens when a continuation runs after SendIt has disposed and cleared the
                    // source; there is nothing left to cancel.
                    _logger.Warn("Cancellation of all worker tasks of volume image sender was requested for session '{0}' after it was finished.", Request.SessionId);
                }
            }
        }

        /// <summary>
        /// Merges the stage exceptions into one AggregateException and throws it. Cancellation
        /// exceptions caused only by internal cancellation are dropped, so the first real failure
        /// is not buried under the follow-on cancellations it caused.
        /// </summary>
        private void ThrowIfErrorOccured(IEnumerable<AggregateException> taskExceptions)
        {
            if (!taskExceptions.Any())
            {
                // No faulted stage: the caller still checks for cancelled stages.
                return;
            }

            // Flatten unwraps nested AggregateExceptions, so the list holds only the underlying
            // exceptions from every faulted stage.
            List<Exception> exceptions = taskExceptions.SelectMany(aggregateException => aggregateException.Flatten().InnerExceptions, (aggregateException, innerException) => innerException).ToList();

            if (IsLinkedCancalletionRequestedOnly())
            {
                // When the caller's token is cancelled, these exceptions are kept, so a faulted
                // stage's cancellation still surfaces as an error.
                exceptions.RemoveAll(ex => ex is OperationCanceledException);
            }

            // If only cancellation exceptions were present and all were removed, nothing is thrown
            // here and the caller's Canceled check decides the outcome.
            if (exceptions.Any())
            {
                var aggregatedException = new AggregateException(exceptions);

                _logger.ErrorException(aggregatedException, "Replication process has failed");

                throw aggregatedException;
            }
        }

        /// <summary>
        /// True when the linked source was cancelled but the caller's token was not, meaning the
        /// cancellation came from CancelAllWorkerTasks after a stage failed.
        /// </summary>
        private bool IsLinkedCancalletionRequestedOnly()
        {
            lock (_cancellationTokenSourceLock)
            {
                // A null source (after SendIt cleanup) yields false, so all exceptions are then
                // kept.
                return _linkedCancellationTokenSource != null && _linkedCancellationTokenSource.IsCancellationRequested && !_cancellationToken.IsCancellationRequested;
            }
        }

        #endregion // Private Methods
    }
}
