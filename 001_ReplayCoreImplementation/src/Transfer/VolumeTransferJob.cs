/*
 * Copies one volume as three concurrent tasks joined by two bounded queues: the generator turns
 * the bitmap of blocks to send into read requests, the reader service drains them and queues the
 * data it fetched, and a long-running writer drains that into the image builder. Each queue holds
 * at most the configured queue depth, so a slow stage stalls the stages feeding it. Packages that
 * fail verification are handed back to the generator through an event handler that lives only for
 * this transfer. When all three tasks end, the base class commits or fails the image, and the
 * outcome completes the task that the base job waits on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Logging;
using Replay.Reporting.Contracts;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Copies the blocks of one volume from the protected machine into the repository through the
    /// Core: a generator turns the blocks to send into read requests, the reader streams fetch them
    /// from the machine's data service, and this job writes what they read into the image builder.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.Transfer, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class VolumeTransferJob : VolumeTransferJobBase
    {
        public VolumeTransferJob(VolumeTransferJobRequest request)
            : base(request)
        {
        }

        [ExternalDependency]
        public IVolumeDataIORequestGeneratorService IORequestGeneratorService { get; set; }

        [ExternalDependency]
        public IVolumeDataReaderService VolumeDataReaderService { get; set; }

        [ExternalDependency]
        public ITransferAgentClientSelector TransferAgentClientSelector { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The exception is passed to task completion source")]
        protected override Task StartTransferringDataInternal()
        {
            Status = JobStatus.Transferring;
            StartTime = DateTime.UtcNow;
            UpdatePhase(TransferPhase.Transferring);

            var configuration = Request.TransferParameters.TransferConfiguration;
            // BlockingCollection rejects a bound of zero, so a configured depth of 0 becomes 1; a
            // depth of 8 stays 8.
            var queueDepth = (int)Math.Max(1u, configuration.MaxTransferQueueDepth);
            var readRequestsQueue = new BlockingCollection<TransferDataIORequest>(queueDepth);
            var writeRequestsQueue = new BlockingCollection<VolumeDataRead>(queueDepth);
            var performanceLogger = Logger.CreatePerformanceLogger("transfer.{0}.volume", Request.VolumeName.DisplayName);

            // A package that fails verification is asked for again.
            EventHandler<CorruptTransferPackageEventArgs> onCorruptPackage =
                (sender, args) => IORequestGeneratorService.PackageCorruptedHandler(args.TransferDataIORequest);
            // Subscribed before the reader starts so that no corruption event is missed; it is
            // removed once every task has ended.
            VolumeDataReaderService.PackageCorrupted += onCorruptPackage;

            var generatorTask = IORequestGeneratorService.StartGeneratingRequests(Request, BlocksToSend, CancellationToken, readRequestsQueue, performanceLogger);
            var readerTask = VolumeDataReaderService.StartReading(Request, CancellationToken, readRequestsQueue, writeRequestsQueue, performanceLogger);
            // The writer blocks on the queue and on each write for the whole transfer, so it gets
            // a dedicated thread instead of holding a pool thread.
            var writerTask = Task.Factory.StartNew(() => WriteBlocks(writeRequestsQueue), TaskCreationOptions.LongRunning);

            // ContinueWhenAll also runs when a task faults or is cancelled;
            // OnTransferTasksCompleted then throws to fail the job, or commits the image.
            Task.Factory.ContinueWhenAll(new[] { generatorTask, readerTask, writerTask }, tasks =>
                {
                    VolumeDataReaderService.PackageCorrupted -= onCorruptPackage;
                    performanceLogger.Dispose();
                    OnTransferTasksCompleted(tasks);
                })
                .ContinueWith(parent =>
                {
                    // Set when OnTransferTasksCompleted threw, whether from a failed transfer, a
                    // cancellation or a failed commit.
                    if (parent.Exception != null)
                    {
                        Logger.ErrorException(parent.Exception, "On Transfer Tasks Completed call failed");
                    }

                    // Copies the fault, cancellation or success of the completion handling into
                    // the task returned below.
                    TaskCompletionSource.TrySetFromTask(parent);
                })
                .IgnoreExceptions();

            return TaskCompletionSource.Task;
        }

        protected override ITransferAgentClient GetTransferAgentClient()
        {
            // The client is chosen from the transfer's parameters together with the agent metadata
            // of the request.
            return TransferAgentClientSelector.GetTransferAgentClient(new TransferGroupItem
            {
                Parameters = Request.TransferParameters,
                AgentMetadata = Request.AgentMetadata
            });
        }

        protected override IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters parameters)
        {
            return VolumeImageBuilderFactory.CreateVolumeImageBuilder(parameters);
        }

        protected override IVolumeImageBuilderBase CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage)
        {
            return VolumeImageBuilderFactory.CreateIncrementalVolumeImageBuilder(parameters, previousVolumeImage);
        }

        /// <summary>
        /// Writes the blocks in the order the readers deliver them. Each write is awaited before
        /// its buffer goes back, so no buffer is reused while the builder still holds it.
        /// </summary>
        private void WriteBlocks(BlockingCollection<VolumeDataRead> writeRequestsQueue)
        {
            var builder = (IVolumeImageBuilder)VolumeImageBuilder;
            // Ends once the queue is marked complete for adding and is empty; cancellation ends it
            // with an OperationCanceledException.
            foreach (var read in writeRequestsQueue.GetConsumingEnumerable(CancellationToken))
            {
                try
                {
                    builder.StartWrite(read.Buffer, read.BlockOffset, read.BlockLength).Wait(CancellationToken);
                    // Progress is kept in bytes: a write of 16 blocks adds 16 × 8192 = 131072.
                    WriterProgressCallback(read.BlockLength);
                }
                finally
                {
                    read.Buffer.Dispose();
                }
            }
        }
    }
}
