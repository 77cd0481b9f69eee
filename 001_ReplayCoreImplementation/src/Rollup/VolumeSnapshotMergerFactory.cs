/*
 * Picks a merger for a set of volume snapshots by their concrete type. If all are O3E-based they
 * get the O3E merger, and if all are phantom O3E-based they get the phantom merger. Any other set
 * is treated as DVM-based, and its file versions go to a merger from the injected file version
 * merger factory.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Rollup.ImplementationDependent;
using Replay.Core.Implementation.Rollup.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Rollup.ImplementationDependent.O3E;
using PhantomO3EBasedVolumeSnapshot = Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom.O3EBasedVolumeSnapshot;
using PhantomO3EBasedVolumeSnapshotMerger = Replay.Core.Implementation.Rollup.ImplementationDependent.O3E.Phantom.O3EBasedVolumeSnapshotMerger;

namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// A factory of volume image merges.
    /// </summary>
    internal class VolumeSnapshotMergerFactory : IVolumeSnapshotMergerFactory
    {
        /// <summary>
        /// Used only for the DVM case, to merge the snapshots' file versions.
        /// </summary>
        private readonly IFileVersionMergerFactory _fileVersionMergerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="VolumeSnapshotMergerFactory"/> class.
        /// </summary>
        /// <param name="fileVersionMergerFactory">
        /// The file version merge factory.
        /// </param>
        public VolumeSnapshotMergerFactory(IFileVersionMergerFactory fileVersionMergerFactory)
        {
            _fileVersionMergerFactory = fileVersionMergerFactory;
        }

        /// <summary>
        /// Creates the volume snapshots merger.
        /// </summary>
        /// <param name="snapshots">
        /// The snapshots.
        /// </param>
        /// <returns>
        /// The <see cref="IImplementationDependentVolumeSnapshotMerger"/>.
        /// </returns>
        public IImplementationDependentVolumeSnapshotMerger CreateStrong(IEnumerable<IImplementationDependentVolumeSnapshot> snapshots)
        {
            // Reuses an array argument and otherwise materializes once, so the type checks below
            // do not enumerate the input again.
            var snapshotsArray = snapshots as IImplementationDependentVolumeSnapshot[] ?? snapshots.ToArray();

            // All is true for an empty set, so no snapshots yields the O3E merger.
            if (snapshotsArray.All(x => x is O3EBasedVolumeSnapshot))
                return new O3EBasedVolumeSnapshotMerger(snapshotsArray.Cast<O3EBasedVolumeSnapshot>());

            if (snapshotsArray.All(x => x is PhantomO3EBasedVolumeSnapshot))
                return new PhantomO3EBasedVolumeSnapshotMerger(snapshotsArray.Cast<PhantomO3EBasedVolumeSnapshot>());

            // Mixed sets, such as one O3E and one DVM snapshot, also reach here. Cast then throws
            // InvalidCastException for a non-DVM element when the sequence is enumerated.
            var fileVersionMerger = _fileVersionMergerFactory.Create(snapshotsArray.Cast<DvmBasedVolumeSnapshot>().Select(x => x.FileVersion));
            return new DvmBasedVolumeSnapshotMerger(fileVersionMerger);
        }
    }
}
