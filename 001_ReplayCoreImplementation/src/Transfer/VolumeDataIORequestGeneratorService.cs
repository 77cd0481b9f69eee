/*
 * Turns a bitmap of blocks to send into read requests on a producer/consumer queue for the volume
 * readers. StartGeneratingRequests checks its inputs, works out how many 8192-byte blocks fit in
 * one segment, and starts one long-running task. That task either splits each extent into plain
 * requests or packs several extents into combined requests. Either path then queues again the
 * requests that readers reported corrupt through PackageCorruptedHandler, and calls CompleteAdding
 * so consumers stop once the queue drains. The corrupt list and its closed flag are shared between
 * the generator thread and the reader threads under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
    public class VolumeDataIORequestGeneratorService : IVolumeDataIORequestGeneratorService
    {
        /// <summary>
        /// Segment sizes from the configuration are in bytes. Dividing by this gives the block
        /// count per request, and block counts are multiplied by it to report lengths in bytes.
        /// </summary>
        private const ulong VirtualDiskBlockSize = 8192;

        /// <summary>
        /// Filled by PackageCorruptedHandler and emptied only by AddCorruptedRequests at the end of
        /// generation. Both lock it, because the readers report from their own threads.
        /// </summary>
        private readonly IList<TransferDataIORequest> _corruptedRequestsList = new List<TransferDataIORequest>();

        /// <summary>
        /// Set by AddCorruptedRequests when it finds the list empty, just before the queue is
        /// closed. A request reported after that could no longer be queued.
        /// </summary>
        private bool _corruptedRequestsAdded;

        public Task StartGeneratingRequests(VolumeTransferJobRequest request,
            IBitmap blocksToSend,
            CancellationToken cancellationToken,
            BlockingCollection<TransferDataIORequest> readRequestsQueue,
            IPerformanceLogger performanceLogger)
        {
            // Integer division: a MaxSegmentSize of 65536 gives 8 blocks per request, while any
            // size under 8192 gives 0, which is rejected below.
            var maxBlocksPerSegment = request.TransferParameters.TransferConfiguration.MaxSegmentSize / VirtualDiskBlockSize;
            if (maxBlocksPerSegment < 1)
            {
                _logger.Error("The transfer configuration has a max segment size of 0x{0:x} bytes, which is less than one block.  That is not supported",
                    request.TransferParameters.TransferConfiguration.MaxSegmentSize);
                throw new ArgumentException(TransferLocalization.MaximumSegmentSizeSpecifiedTransferIsLessThanOneBlockExceptionMessage, "request");
            }

            if (blocksToSend == null)
            {
                throw new ArgumentNullException("blocksToSend");
            }

            if (readRequestsQueue == null)
            {
                throw new ArgumentNullException("readRequestsQueue");
            }

            // Combining is used only for non-base images whose configuration enables it and whose
            // agent reports SupportsCombinedBlockRequests. Every other case takes the plain path
            // below.
            if (!request.IsBaseImage &&
                request.TransferParameters.TransferConfiguration.CombineRequests &&
                request.AgentMetadata.AgentFeatures.HasFlag(AgentFeatures.SupportsCombinedBlockRequests))
            {
                _logger.Info(
                    "Combine requests feature is enabled and supported. Agent: '{0}', volume '{1}', max blocks per segment is '{2}'",
                    request.AgentMetadata.AgentId, request.VolumeName.GuidName, maxBlocksPerSegment);

                // If the token is already cancelled when StartNew runs, the delegate never starts
                // and the returned task is cancelled, so nothing is queued and the queue is never
                // completed by this service.
                return Task.Factory.StartNew(
                    () =>
                {
                    GenerateCombinedReadRequestsQueue(request, blocksToSend, cancellationToken, readRequestsQueue, performanceLogger, maxBlocksPerSegment);
                }, cancellationToken,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }

            return Task.Factory.StartNew(
                () =>
                    {
                        GenerateReadRequestsQueue(request, blocksToSend, cancellationToken, readRequestsQueue, performanceLogger, maxBlocksPerSegment);
                    }, cancellationToken,
                    TaskCreationOptions.LongRunning,        // these threads are going to block a lot
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Corrupted requests are queued again after the regular ones, just before the queue is
        /// closed. One reported after that cannot be read again, so it fails the reader that
        /// reports it, and with it the transfer.
        /// </summary>
        public void PackageCorruptedHandler(TransferDataIORequest request)
        {
            // The flag check and the Add share the lock with AddCorruptedRequests. A request is
            // therefore either in the list before the flag is set, and gets queued again, or it
            // sees the flag and throws; it cannot fall in between.
            lock (_corruptedRequestsList)
            {
                if (_corruptedRequestsAdded)
                {
                    throw new CorruptTransferPackageException(string.Format(TransferLocalization.Culture, "The request was reported corrupted after the read queue was closed and cannot be read again\r\n\tLength:{0}\r\n\tOffset:{1}", request.BlockLength, request.BlockOffset));
                }

                _corruptedRequestsList.Add(request);
            }
        }

        /// <summary>
        /// Splits each extent into requests of at most maxBlocksPerSegment blocks. For example,
        /// with 8 blocks per segment, an extent at block 100 with 20 blocks yields (100,8), (108,8)
        /// and (116,4).
        /// </summary>
        private void GenerateReadRequestsQueue(VolumeTransferJobRequest request,
            IBitmap blocksToSend,
            CancellationToken cancellationToken,
            BlockingCollection<TransferDataIORequest> readRequestsQueue,
            IPerformanceLogger performanceLogger,
            ulong maxBlocksPerSegment)
        {
            // Each queued request records one count, its length in bytes, and the queue's Count
            // sampled just before the Add.
            var outstandingRequestsCounter = performanceLogger.CreateCounter("transfer read requests", "ops", CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportRecordCount);
            var readRequestLengthCounter = performanceLogger.CreateCounter("transfer read request lengths", "bytes",
                CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportMaximumRecordValue | CounterFlags.ReportRecordAverage);
            var requestQueueSizeCounter = performanceLogger.CreateCounter("read request queue size", "ops",
                CounterFlags.StatWithConstantBaseValue | CounterFlags.ReportBaseValueAverage);

            foreach (var extent in blocksToSend.EnumerateExtents())
            {
                if (extent == null)
                {
                    _logger.Error("Blocks bitmap returned a null extent, which should not happen");
                    continue;
                }

                // The extent from the bitmap is advanced in place, so the loop ends when its
                // Length reaches zero.
                while (extent.Length > 0)
                {
                    var firstBlock = extent.Index;
                    var numBlocks = extent.Length;

                    if (numBlocks > maxBlocksPerSegment)
                    {
                        numBlocks = maxBlocksPerSegment;
                    }

                    readRequestLengthCounter.RecordValue(numBlocks * VirtualDiskBlockSize);
                    outstandingRequestsCounter.RecordValue(1);
                    requestQueueSizeCounter.RecordValue((ulong)readRequestsQueue.Count);

                    // Add waits while a bounded queue is full. When the token is cancelled it
                    // throws OperationCanceledException, which ends the task before the corrupt
                    // requests are queued again or the queue is completed.
                    readRequestsQueue.Add(
                        new TransferDataIORequest
                        {
                            VolumeName = request.VolumeName,
                            BlockOffset = firstBlock,
                            BlockLength = (uint)numBlocks
                        }, cancellationToken);

                    extent.Index += numBlocks;
                    extent.Length -= numBlocks;
                }
            }

            // This must come before CompleteAdding, because Add on a completed BlockingCollection
            // throws InvalidOperationException.
            AddCorruptedRequests(cancellationToken, readRequestsQueue);
            readRequestsQueue.CompleteAdding();
        }

        /// <summary>
        /// Packs consecutive extents into one TransferCombineDataIORequest until it holds
        /// maxBlocksPerSegment blocks, splitting an extent across requests where needed. Trace with
        /// 8 per segment and extents (0,5) and (10,6): (0,5) is added, leaving 3. (10,3) fills the
        /// request, so it is queued with BlockOffset 10 and BlockLength 3. (13,3) starts a new
        /// request, leaving 5, and that request is queued after the loop with BlockOffset 13 and
        /// BlockLength 3.
        /// </summary>
        private void GenerateCombinedReadRequestsQueue(VolumeTransferJobRequest request,
            IBitmap blocksToSend,
            CancellationToken cancellationToken,
            BlockingCollection<TransferDataIORequest> readRequestsQueue,
            IPerformanceLogger performanceLogger,
            ulong maxBlocksPerSegment)
        {
            var outstandingRequestsCounter = performanceLogger.CreateCounter("transfer combined read requests", "ops", CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportRecordCount);
            var readRequestLengthCounter = performanceLogger.CreateCounter("transfer combined read request lengths", "bytes",
                CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportMaximumRecordValue | CounterFlags.ReportRecordAverage);
            var requestQueueSizeCounter = performanceLogger.CreateCounter("read request combined queue size", "ops",
                CounterFlags.StatWithConstantBaseValue | CounterFlags.ReportBaseValueAverage);

            // Blocks still free in the request being filled. It equals maxBlocksPerSegment exactly
            // when that request is empty.
            var blocksLeft = maxBlocksPerSegment;

            TransferCombineDataIORequest combinedRequest = new TransferCombineDataIORequest() { VolumeName = request.VolumeName };
            // Declared outside the loop so the leftover request below can take the offset and
            // length of the last range added.
            ulong firstBlock = 0;
            ulong numBlocks = 0;
            foreach (var extent in blocksToSend.EnumerateExtents())
            {
                if (extent == null)
                {
                    _logger.Error("Blocks bitmap returned a null extent, which should not happen");
                    continue;
                }

                while (extent.Length > 0)
                {
                    firstBlock = extent.Index;
                    numBlocks = extent.Length;

                    // Capping at blocksLeft keeps the total of a request's Blocks within one
                    // segment.
                    if (numBlocks > blocksLeft)
                    {
                        numBlocks = blocksLeft;
                    }

                    readRequestLengthCounter.RecordValue(numBlocks * VirtualDiskBlockSize);
                    outstandingRequestsCounter.RecordValue(1);
                    requestQueueSizeCounter.RecordValue((ulong)readRequestsQueue.Count);

                    combinedRequest.Blocks.Add(new DataBlock()
                    {
                        Offset = firstBlock,
                        Length = (uint)numBlocks

                    });
                    blocksLeft -= numBlocks;

                    // limit the amont of blocks per request
                    if (blocksLeft == 0)
                    {
                        // The request's own BlockOffset and BlockLength come from the last range
                        // added, not from the span of all its Blocks.
                        combinedRequest.BlockOffset = firstBlock;
                        combinedRequest.BlockLength = (uint)numBlocks;

                        readRequestsQueue.Add(combinedRequest, cancellationToken);

                        // A new object is needed because the queued one is still referenced by the
                        // queue, and adding to its Blocks would change a request already handed to
                        // readers.
                        combinedRequest = new TransferCombineDataIORequest() { VolumeName = request.VolumeName };
                        blocksLeft = maxBlocksPerSegment;
                    }

                    extent.Index += numBlocks;
                    extent.Length -= numBlocks;
                }
            }

            // add the leftovers that are partially full
            if (blocksLeft < maxBlocksPerSegment)
            {
                // blocksLeft below the maximum means at least one range was added since the last
                // request was queued. With no extents, nothing is queued here.
                combinedRequest.BlockOffset = firstBlock;
                combinedRequest.BlockLength = (uint)numBlocks;

                readRequestsQueue.Add(combinedRequest, cancellationToken);
            }

            AddCorruptedRequests(cancellationToken, readRequestsQueue);
            readRequestsQueue.CompleteAdding();
        }

        /// <summary>
        /// Takes the first item each pass instead of enumerating, so the list is never changed
        /// during iteration. Each request is removed only after Add succeeds. The list is not locked
        /// during Add, so a reader reporting a request never waits on a full queue.
        /// </summary>
        private void AddCorruptedRequests(CancellationToken cancellationToken,
            BlockingCollection<TransferDataIORequest> readRequestsQueue)
        {
            while (true)
            {
                TransferDataIORequest request;
                lock (_corruptedRequestsList)
                {
                    // The flag becomes true only when the list is found empty under the lock. From
                    // then on PackageCorruptedHandler throws instead of adding.
                    _corruptedRequestsAdded = !_corruptedRequestsList.Any();
                    if (_corruptedRequestsAdded)
                    {
                        return;
                    }

                    request = _corruptedRequestsList.First();
                }

                // If the token is cancelled, Add throws, and the request stays in the list with
                // the flag still false.
                readRequestsQueue.Add(request, cancellationToken);
                lock (_corruptedRequestsList)
                {
                    // If the same request object was reported twice, Remove takes out only the
                    // first occurrence, so a later pass queues it again.
                    _corruptedRequestsList.Remove(request);
                }
            }
        }

        /// <summary>
        /// Shared by all instances. It logs the combine decision, null extents and a segment size
        /// below one block.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
