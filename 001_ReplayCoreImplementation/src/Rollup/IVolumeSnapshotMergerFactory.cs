/*
 * Builds a merger over a set of implementation-dependent volume snapshots, and the returned merger
 * does the merge work.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.Rollup.ImplementationDependent;


namespace Replay.Core.Implementation.Rollup
{
	public interface IVolumeSnapshotMergerFactory
	{
		IImplementationDependentVolumeSnapshotMerger CreateStrong(IEnumerable<IImplementationDependentVolumeSnapshot> snapshots);
	}
}
