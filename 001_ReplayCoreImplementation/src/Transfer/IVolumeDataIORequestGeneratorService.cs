/*
 * Declares the first stage of a volume read pipeline. The generator turns a bitmap of blocks to
 * send into TransferDataIORequest items and puts them on a BlockingCollection that the readers
 * share with it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Turns the blocks to send into read requests for the reader streams.
    /// </summary>
    public interface IVolumeDataIORequestGeneratorService
    {
        /// <summary>
        /// Returns a task rather than blocking, so the caller can start readers on the same queue
        /// while requests are still being generated.
        /// </summary>
        Task StartGeneratingRequests(VolumeTransferJobRequest request, IBitmap blocksToSend, CancellationToken cancellationToken, BlockingCollection<TransferDataIORequest> readRequestsQueue, IPerformanceLogger performanceLogger);

        /// <summary>
        /// Takes one request of the same type the generator puts on the read queue.
        /// </summary>
        void PackageCorruptedHandler(TransferDataIORequest request);
    }
}
