/*
 * Adapts a file version merger to the snapshot merging that rollup uses. The byte count and the
 * merge itself are passed straight through to the merger, and the merged file version it yields is
 * wrapped as a DVM snapshot.
 */
namespace Replay.Core.Implementation.Rollup.ImplementationDependent.Dvm
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.RecoveryPoints;
    using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
    using Replay.Core.Implementation.Repositories.FileAbstraction.Merging;

    /// <summary>
    /// Merges the snapshots of a DVM repository: the versions of their file are merged into a new version.
    /// </summary>
    public sealed class DvmBasedVolumeSnapshotMerger : IImplementationDependentVolumeSnapshotMerger
    {
        /// <summary>
        /// The merger is owned here: disposing this object disposes it.
        /// </summary>
        private readonly IFileVersionMerger _fileVersionMerger;

        public DvmBasedVolumeSnapshotMerger(IFileVersionMerger fileVersionMerger)
        {
            _fileVersionMerger = fileVersionMerger;
        }

        public ulong TotalBytesToProcess
        {
            get { return _fileVersionMerger.TotalBytesToProcess; }
        }

        public Task<IImplementationDependentVolumeSnapshot> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback)
        {
            // The continuation runs on the thread that finishes the merge and is not limited to
            // success. If the merge faults or is cancelled, reading task.Result throws, and the
            // returned task faults instead.
            return _fileVersionMerger.StartMerge(cancellationToken, progressCallback)
                .ContinueWith(
                    task => (IImplementationDependentVolumeSnapshot)new DvmBasedVolumeSnapshot((IFileVersionInternal)task.Result, null),
                    TaskContinuationOptions.ExecuteSynchronously);
        }

        public void Dispose()
        {
            _fileVersionMerger.Dispose();
        }
    }
}
