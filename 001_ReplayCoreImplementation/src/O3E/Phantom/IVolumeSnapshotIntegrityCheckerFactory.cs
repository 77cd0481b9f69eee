/*
 * Creates integrity checkers from the same parameters type, either the general kind or a read
 * checker.
 */
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public interface IVolumeSnapshotIntegrityCheckerFactory
    {
        IVolumeSnapshotIntegrityChecker Create(SnapshotIntegrityCheckerParameters parameters);

        IVolumeSnapshotIntegrityChecker CreateReadChecker(SnapshotIntegrityCheckerParameters parameters);
    }
}
