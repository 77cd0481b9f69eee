/*
 * Merges snapshots asynchronously into a single result snapshot, reports progress through a
 * callback and honours cancellation. It is disposable, so its caller must release it.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;


namespace Replay.Core.Implementation.Rollup.ImplementationDependent
{
	public interface IImplementationDependentVolumeSnapshotMerger : IDisposable
	{
		ulong TotalBytesToProcess { get; }

		Task<IImplementationDependentVolumeSnapshot> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback);
	}
}
