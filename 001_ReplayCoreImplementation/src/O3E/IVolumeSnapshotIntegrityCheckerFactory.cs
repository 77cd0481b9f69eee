/*
 * Builds integrity checkers from SnapshotIntegrityCheckerParameters, with a separate method for a
 * read checker.
 */
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
	public interface IVolumeSnapshotIntegrityCheckerFactory
	{
		IVolumeSnapshotIntegrityChecker Create(SnapshotIntegrityCheckerParameters parameters);

		IVolumeSnapshotIntegrityChecker CreateReadChecker(SnapshotIntegrityCheckerParameters parameters);
	}
}
