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
    /// Merges the snapshots of an O3E repository, the oldest first: each snapshot in turn takes the one before it as
    /// its synthetic base and is merged with it, so that the newest snapshot ends up holding the whole chain.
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

        public Task<IImplementationDependentVolumeSnapshot> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            return Task.Factory.StartNew<IImplementationDependentVolumeSnapshot>(
                () =>
                {
                    var total = TotalBytesToProcess;
                    ulong done = 0;
                    for (var i = 1; i < _snapshots.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var previous = _snapshots[i - 1];
                        var current = _snapshots[i].O3ESnapshot;
                        var stepStart = done;
                        current.SetPreviousSyntheticBase(previous.O3ESnapshot);
                        current.MergeWithSyntheticBase((bytes, phase) =>
                        {
                            if (progressCallback != null)
                            {
                                progressCallback(stepStart + bytes, total, phase);
                            }
                        });
                        done += previous.IndividualSize;
                    }

                    return _snapshots[_snapshots.Count - 1];
                },
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
        }
    }
}
