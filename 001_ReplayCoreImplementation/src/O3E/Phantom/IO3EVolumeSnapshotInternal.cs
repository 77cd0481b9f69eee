/*
 * Internal view of a Phantom volume snapshot. Beyond its identifier, data file, registry, device,
 * size and state flags, it keeps two sets of links: next and previous links according to Replay,
 * and next, previous and base links according to O3E. The O3E setters take updateInternalLinkage.
 * TakeLinkageFromO3E is paired with a flag set and read through separate methods. Bitmaps, full
 * and light headers, holistic and commit marks, specification updates and repair after a rollback
 * are each handled by a dedicated method.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal interface IO3EVolumeSnapshotInternal : IO3EVolumeSnapshot, ICustomMetadata
    {
        SnapshotIdentifier SnapshotIdentifier { get; }

        /// <summary>
        /// Declared again so that calls through this interface are not ambiguous between
        /// IO3EVolumeSnapshot and ICustomMetadata, which both declare them.
        /// </summary>
        new T ReadCustomMetadata<T>(string name);

        new void WriteCustomMetadata<T>(string name, T value);

        IO3ESnapshotDataFile SnapshotDataFile { get; }

        IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry { get; }

        IO3EDeviceInternal Device { get; }

        ulong TotalSnapshotSize { get; }

        bool Incomplete { get; }

        bool Deleted { get; }

        /// <summary>
        /// Replay-side next links form a collection: they can be cleared, added to, and removed
        /// either by name or by snapshot.
        /// </summary>
        void ClearNextSnapshotsAccordingToReplay();
        void AddNextSnapshotAccordingToReplay(IO3EVolumeSnapshot nextSnapshot);
        void RemoveNextSnapshot(string snapshotName);
        void RemoveNextSnapshot(IO3EVolumeSnapshot snapshot);

        /// <summary>
        /// The previous link can be reset or replaced with a given snapshot.
        /// </summary>
        void ResetPreviousSnapshot();
        void SetPreviousSnapshot(IO3EVolumeSnapshot snapshot);

        /// <summary>
        /// Combines adding a Replay-side next link with setting the O3E-side next link, and takes
        /// the same updateInternalLinkage switch as the single O3E setters below.
        /// </summary>
        void AddNextSnapshotAccordingToReplayAndSetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        void SetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        void SetPreviousSnapshotAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, bool updateInternalLinkage);
        void SetRelatedSnapshotsAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        /// <summary>
        /// Takes no argument, setting the snapshot's O3E base to itself.
        /// </summary>
        void SetBaseToSelfInO3E();

        IBitmap GetWritableBitmap();
        IBitmap GetIndividualBitmap();
        IBitmap GetCumulativeBitmap();
        ulong GetIndividualMaxBlockOffset();
        ulong GetMaxBlockOffset();

        /// <summary>
        /// Declared new, these hide the inherited header reads, so calls through this interface get
        /// VolumeImageHeader and VolumeImageHeaderLight.
        /// </summary>
        new VolumeImageHeader ReadVolumeImageHeader();
        void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader);
        new VolumeImageHeaderLight ReadVolumeImageHeaderLight();
        void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight);

        void UpdateIndividualBitmap(IBitmap bitmap);
        void UpdateWritableSize(ulong bytesWritten);
        void UpdateModifiedTimestamp();
        void UpdateWritableBitmap(IBitmap writableBitmap);

        IO3EVolumeSnapshotRawReaderExtended StartRawReading();

        void MarkHolistic();
        void MarkCommitted();
        void MarkUncommitted();
        void ForceUpdateSpecification();

        /// <summary>
        /// Takes the rolled-back snapshot as an internal snapshot, which this snapshot uses to fix
        /// its incomplete state.
        /// </summary>
        void FixIncompleteAfterRollback(IO3EVolumeSnapshotInternal rolledBackSnapshot);

        void TakeLinkageFromO3E();
        /// <summary>
        /// The needs flag has separate set and get methods rather than a property, and it sits
        /// beside TakeLinkageFromO3E.
        /// </summary>
        void SetNeedsTakingLinkageFromO3E(bool needs);
        bool GetNeedsTakingLinkageFromO3E();
    }
}
