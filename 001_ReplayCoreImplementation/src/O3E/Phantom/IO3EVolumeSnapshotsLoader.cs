/*
 * Loads volume snapshots under a cancellation token and a progress callback, and raises an event
 * as a snapshot is loaded.
 */
using System;
using System.Threading;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal interface IO3EVolumeSnapshotsLoader
    {
        event EventHandler<VolumeSnapshotsLoaderEventArgs> VolumeSnapshotLoaded;

        void Load(CancellationToken cancellationToken, Replay.Common.Contracts.ProgressCallback progressCallback);
    }
}
