namespace Replay.Core.Implementation.Rollup.ImplementationDependent.O3E.Phantom
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;

    /// <summary>
    /// Merges a chain of snapshots of a Phantom O3E repository, the oldest first, into its newest snapshot.
    /// </summary>
    internal sealed class O3EBasedVolumeSnapshotMerger : IImplementationDependentVolumeSnapshotMerger
    {
        private readonly IList<O3EBasedVolumeSnapshot> _snapshots;

        public O3EBasedVolumeSnapshotMerger(IEnumerable<O3EBasedVolumeSnapshot> snapshots)
        {
            _snapshots = snapshots.ToList();
        }

        /// <summary>
        /// No data is copied: the storage server keeps the older snapshots' data behind the newest one.
        /// </summary>
        public ulong TotalBytesToProcess
        {
            get { return 0; }
        }

        /// <summary>
        /// The newest snapshot becomes the merged one: it is marked as surviving the rollup, so that deleting the
        /// images of the old chain keeps it, while the deleter of Phantom O3E images relinks it past the older
        /// snapshots and merges their bitmaps into it.
        /// </summary>
        public Task<IImplementationDependentVolumeSnapshot> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_snapshots.Count == 0)
            {
                throw new InvalidOperationException("There are no snapshots to merge.");
            }

            var newest = _snapshots[_snapshots.Count - 1];
            newest.PromoteToSurvivedAfterRollup();
            var result = new TaskCompletionSource<IImplementationDependentVolumeSnapshot>();
            result.SetResult(newest);
            return result.Task;
        }

        public void Dispose()
        {
        }
    }
}
