/*
 * Declares a volume reader whose work runs as an asynchronous task and which reports corrupt
 * transfer packages through an event.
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

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// One connection that reads blocks of a volume from the protected machine.
    /// </summary>
    public interface IVolumeDataReaderStream
    {
        /// <summary>
        /// Subscribe before calling StartReading, since a corrupt package found early would
        /// otherwise be raised with no handler attached.
        /// </summary>
        event EventHandler<CorruptTransferPackageEventArgs> PackageCorrupted;

        /// <summary>
        /// The returned task tells the caller when reading ends and carries any failure.
        /// </summary>
        Task StartReading();
    }
}
