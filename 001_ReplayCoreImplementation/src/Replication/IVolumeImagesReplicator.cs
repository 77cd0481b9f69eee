/*
 * Declares an asynchronous, cancellable volume image transfer that reports progress through a
 * callback taking three ulong values and a double, and raises events when committing a volume
 * image starts and finishes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Implementation.Replication.VolumeImage;

namespace Replay.Core.Implementation.Replication
{
    public interface IVolumeImagesReplicator
    {
        event EventHandler CommittingVolumeImageStarted;

        event EventHandler CommittingVolumeImageFinished;

        Task StartTransferring(CancellationToken cancellationToken, Action<ulong, ulong, ulong, double> progressCallback);
    }
}
