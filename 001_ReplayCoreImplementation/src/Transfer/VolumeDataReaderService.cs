/*
 * Runs the configured number of reader streams at once over one shared read-request queue and one
 * write queue, and gives the caller a single task for all of them. Each stream is built by the
 * injected factory with the same three counters, and its PackageCorrupted events are raised again
 * from this service. When every reader task has finished, a continuation removes those handlers
 * and completes the write queue so writers can drain and stop. It then rethrows reader failures as
 * one AggregateException, except for a VDDK case where only some streams fail with an invalid
 * transport error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.VSphere;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Holds the data of one read and its block position in the volume. It is the item type of the
    /// write queue passed to StartReading.
    /// </summary>
    public class VolumeDataRead
    {
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "This is just a bucket for variables; Buffer is one of those variables")]
        public IBuffer<byte> Buffer { get; set; }
        public ulong BlockOffset { get; set; }
        public uint BlockLength { get; set; }
    }

    public class VolumeDataReaderService : IVolumeDataReaderService
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IVolumeDataReaderStreamFactory _streamFactory;

        public VolumeDataReaderService(IVolumeDataReaderStreamFactory streamFactory)
        {
            _streamFactory = streamFactory;
        }

        /// <summary>
        /// Raised with this service as sender for each corrupt package that any of its streams
        /// reports.
        /// </summary>
        public event EventHandler<CorruptTransferPackageEventArgs> PackageCorrupted;

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
        public Task StartReading(VolumeTransferJobRequest request,
            CancellationToken token,
            BlockingCollection<TransferDataIORequest> readRequestsQueue,
            BlockingCollection<VolumeDataRead> writeRequestsQueue,
            IPerformanceLogger performanceLogger)
        {
            _logger.Info("Reading from '{0}' at URI '{1}'.  Max concurrent streams: {2}  Max outstanding ops/stream: {3}",
                request.TransferParameters.Agent.DisplayName,
                request.VolumeSnapshotInfo.BlockDataUri,
                request.TransferParameters.TransferConfiguration.MaxConcurrentStreams,
                request.TransferParameters.TransferConfiguration.MaxTransferQueueDepth);

            var streams = new List<IVolumeDataReaderStream>();
            var readerTasks = new List<Task>();

            var reads = performanceLogger.CreateCounter("transfer reads", "ops", CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportRecordCount);
            var readLengths = performanceLogger.CreateCounter("transfer read lengths", "bytes",
                CounterFlags.StatWithConstantRecordValue | CounterFlags.ReportMaximumRecordValue | CounterFlags.ReportRecordAverage);
            var readRequestQueue = performanceLogger.CreateCounter("write request queue size", "ops",
                CounterFlags.StatWithConstantBaseValue | CounterFlags.ReportBaseValueAverage);

            // With MaxConcurrentStreams of zero, no readers start and ContinueWhenAll, given an
            // empty array, throws ArgumentException.
            for (int i = 0; i < request.TransferParameters.TransferConfiguration.MaxConcurrentStreams; ++i)
            {
                #region Stream create / start

                var stream = _streamFactory.Create(request,
                    token,
                    readRequestsQueue,
                    writeRequestsQueue,
                    reads,
                    readLengths,
                    readRequestQueue);

                // Subscribed before StartReading, so a corruption the stream reports right away
                // still reaches the handler.
                stream.PackageCorrupted += OnPackageCorrupted;
                streams.Add(stream);
                readerTasks.Add(stream.StartReading());

                #endregion
            }

            // return a task that will be signalled after we've done our cleanup, our need to wait on, and our exceptions are aggregated
            return Task.Factory.ContinueWhenAll(readerTasks.ToArray(), antecedents =>
            {
                foreach (var stream in streams)
                {
                    stream.PackageCorrupted -= OnPackageCorrupted;
                }

                // Completed here, after all readers stop, because every stream adds to this one
                // queue. Completing it earlier would make a slower stream's Add throw.
                writeRequestsQueue.CompleteAdding();

                // aggregate exceptions from any reader tasks
                var faultedTasks = antecedents.Where(a => a.IsFaulted);
                // A faulted task's Exception is an AggregateException, so this flattens its inner
                // exceptions one level. The sequence is lazy and is enumerated again by each check
                // below.
                var exceptions = faultedTasks.SelectMany(a => a.Exception.InnerExceptions);
                if (exceptions.Any())
                {
                    // VDDK can blacklist 'hotadd' if it has problems, resulting in a bad agent.  When that happens,
                    // VDDK throws a specific transport error which is squashed and turned into "VddkInvalidTransportException".
                    // When only some of the streams failed with that exception, it is ignored and the volume job completes.
                    if (request.TransferParameters.Agent.AgentType == AgentType.Vddk &&
                        exceptions.All(x => x is VddkInvalidTransportException) &&
                        exceptions.Count() != streams.Count)
                    {
                        // Trace: with 4 streams, 2 failing with VddkInvalidTransportException
                        // gives 2 != 4, and the task completes normally. If all 4 fail that way,
                        // or any other exception type appears, the task throws.
                        return;
                    }

                    throw new AggregateException(TransferLocalization.VolumeStreamReadersFailedExcepitonMessage, exceptions);
                }
            }, token);
        }

        /// <summary>
        /// Raises the event again with this service as sender and new args wrapping the same
        /// request. The null check skips the call when nobody has subscribed.
        /// </summary>
        private void OnPackageCorrupted(object sender, CorruptTransferPackageEventArgs eventArgs)
        {
            if (PackageCorrupted != null)
            {
                PackageCorrupted(this, new CorruptTransferPackageEventArgs(eventArgs.TransferDataIORequest));
            }
        }
    }
}
