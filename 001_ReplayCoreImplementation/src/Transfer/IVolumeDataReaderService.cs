/*
 * Declares the middle stage of the volume read pipeline. StartReading takes TransferDataIORequest
 * items from the read queue and puts VolumeDataRead items on the write queue; both are
 * BlockingCollections shared with the other stages. Corrupt packages are reported through an
 * event.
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
    /// Reads the requested blocks of a volume from the protected machine.
    /// </summary>
    public interface IVolumeDataReaderService
    {
        /// <summary>
        /// The report is an event because StartReading returns only a task and has no other result.
        /// </summary>
        event EventHandler<CorruptTransferPackageEventArgs> PackageCorrupted;

        Task StartReading(VolumeTransferJobRequest request, CancellationToken token, BlockingCollection<TransferDataIORequest> readRequestsQueue, BlockingCollection<VolumeDataRead> writeRequestsQueue, IPerformanceLogger performanceLogger);
    }
}
