/*
 * Replicates a local snapshot data file to a remote one as a task, guided by a bitmap and block
 * size. It reports progress as ulong values, takes a cancellation token and a termination bundle,
 * and yields the resulting snapshot data file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IRemoteFileReplicator
    {
        Task<IO3ESnapshotDataFile> StartReplication(
            IO3ESnapshotDataFile localSnapshotDataFile,
            IBitmap bitmap,
            uint blockSize,
            O3ERemoteSnapshotFileInfo remoteSnapshotFileInfo,
            Action<ulong> progress,
            CancellationToken cancellationToken,
            DirectReplicationTerminationBundle terminationBundle);
    }
}
