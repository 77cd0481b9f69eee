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
    /// The merger of a chain of Phantom O3E snapshots.
    /// </summary>
    internal sealed class O3EBasedVolumeSnapshotMerger : IImplementationDependentVolumeSnapshotMerger
    {
        private readonly IList<O3EBasedVolumeSnapshot> _snapshots;

        public O3EBasedVolumeSnapshotMerger(IEnumerable<O3EBasedVolumeSnapshot> snapshots)
        {
            _snapshots = snapshots.ToList();
        }

        /// <summary>
        /// Gets the data of the snapshots folded into the newest one.
        /// </summary>
        public ulong TotalBytesToProcess
        {
            get { return _snapshots.Take(Math.Max(0, _snapshots.Count - 1)).Aggregate(0UL, (sum, x) => sum + x.IndividualSize); }
        }

        /// <summary>
        /// Phantom O3E snapshots have no synthetic-base merge (their data files are linked by the O3E storage
        /// server); a rollup of them is refused, and the chain stays as it is.
        /// </summary>
        public Task<IImplementationDependentVolumeSnapshot> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            throw new NotSupportedException("Merging snapshots of Phantom O3E repositories is not supported.");
        }

        public void Dispose()
        {
        }
    }
}
