/*
 * Checks snapshot integrity in two ways, the linkage of a given snapshot and the checksums; both
 * take a cancellation token and report progress as ulong counts.
 */
using System;
using System.Threading;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public interface IVolumeSnapshotIntegrityChecker
    {
        void VerifyLinkage(IO3EVolumeSnapshot snapshot, CancellationToken cancellationToken, Action<ulong> progress);
        void VerifyChecksum(CancellationToken cancellationToken, Action<ulong> progress);
    }
}
