/*
 * Holds the pieces needed to create one volume snapshot: a callback that produces the snapshot
 * clone, the previous snapshot, the previous synthetic base snapshot, the snapshot identifier and
 * the parent directory path. The constructor stores them unchanged, and they are exposed read-only
 * through the interface, so the values cannot be reassigned after construction.
 */
using System;
using System.Threading;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.O3E
{
    internal class O3EVolumeSnapshotBlank : IO3EVolumeSnapshotBlank
    {
        public O3EVolumeSnapshotBlank(Func<CancellationToken, O3ESnapshotCloneDescription> snapshotFileCreationAction, IO3EVolumeSnapshot previousSnapshot, IO3EVolumeSnapshot previousSyntheticBaseSnapshot, SnapshotIdentifier snapshotIdentifier, string snapshotParentDirectoryFullPath)
        {
            // Stores each argument as given, with no null checks or copying.
            PreviousSyntheticBaseSnapshot = previousSyntheticBaseSnapshot;
            SnapshotFileCreationAction = snapshotFileCreationAction;
            PreviousSnapshot = previousSnapshot;
            SnapshotParentDirectoryFullPath = snapshotParentDirectoryFullPath;
            SnapshotIdentifier = snapshotIdentifier;
        }

        #region Implementation of IO3EVolumeSnapshotBlank

        public Func<CancellationToken, O3ESnapshotCloneDescription> SnapshotFileCreationAction { get; private set; }

        public SnapshotIdentifier SnapshotIdentifier { get; private set; }

        public string SnapshotParentDirectoryFullPath { get; private set; }

        public IO3EVolumeSnapshot PreviousSnapshot { get; private set; }

        public IO3EVolumeSnapshot PreviousSyntheticBaseSnapshot { get; private set; }

        #endregion Implementation of IO3EVolumeSnapshotBlank
    }
}
