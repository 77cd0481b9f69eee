/*
 * Describes one stored volume snapshot and its place in two chains kept side by side. In the order
 * Replay keeps, a snapshot has one previous snapshot and any number of next ones. In the order O3E
 * keeps, it has one previous and one next. Readers and a reader-writer are opened from the
 * snapshot. Its state is changed through the Mark, Update and header read/write methods and
 * through named custom metadata. Most linkage setters take an updateInternalLinkage flag, and a
 * needs-taking-linkage flag with its own getter and setter sits beside TakeLinkageFromO3E.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Service;
using Replay.Core.Contracts.Events.EventDefinitions.VolumeImages;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.O3E.Phantom.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E.Phantom
{
    public interface IO3EVolumeSnapshot
    {
        /// <summary>
        /// The event passes two unsigned 64-bit values to each handler.
        /// </summary>
        event Action<ulong, ulong> SnapshotSizeUpdated;
        SnapshotIdentifier SnapshotIdentifier { get; }
        O3EVolumeSnapshotStatus Status { get; }
        /// <summary>
        /// Replay's chain allows many next snapshots through an IEnumerable but only one previous,
        /// so that order can branch. The O3E chain has exactly one slot in each direction.
        /// </summary>
        IO3EVolumeSnapshot PreviousSnapshotAccordingToReplay { get; }
        IO3EVolumeSnapshot PreviousSnapshotAccordingToO3E { get; }
        IEnumerable<IO3EVolumeSnapshot> NextSnapshotsAccordingToReplay { get; }
        IO3EVolumeSnapshot NextSnapshotAccordingToO3E { get; }
        O3EVolumeSnapshotSpecification Specification { get; }
        bool HasWritable { get; }
        ulong TotalSnapshotSize { get; }
        bool Incomplete { get; }
        bool Deleted { get; }
        /// <summary>
        /// Each open method takes optional, nullable MountFlags that default to null, so callers
        /// may leave them out. Reading and writing return different interface types.
        /// </summary>
        IO3EVolumeSnapshotReader StartReading(MountFlags? mountFlags = null);
        IO3EVolumeSnapshotReader StartReadingWithPreviousWrites(MountFlags? mountFlags = null);
        IO3EVolumeSnapshotReaderWriter StartWriting(MountFlags? mountFlags = null);
        void MarkExpired();
        void DeleteDirectory();
        void Delete();
        /// <summary>
        /// Compares this snapshot with another one given by the caller. includePreviousWrites
        /// selects whether earlier writes are counted in the returned bitmap.
        /// </summary>
        IBitmap GetChangedBlocksSince(IO3EVolumeSnapshot snapshot, bool includePreviousWrites);
        /// <summary>
        /// Both verifications return a Task and take a cancellation token and a progress callback,
        /// so a caller can await them, stop them and watch their progress.
        /// </summary>
        Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress);
        Task StartDataReadVerification(CancellationToken cancellationToken, ProgressCallback progress);
        void VerifySpecificationIntegrity();
        /// <summary>
        /// Custom metadata is addressed by string name and typed by the caller's T.
        /// ReadCustomMetadataKeys lists the names present.
        /// </summary>
        T ReadCustomMetadata<T>(string name);
        void WriteCustomMetadata<T>(string name, T value);
        IEnumerable<string> ReadCustomMetadataKeys();
        void UpdateModifiedTimestamp();
        void UpdateWritableSize(ulong bytesWritten);
        void UpdateWritableBitmap(IBitmap writableBitmap);
        void UpdateIndividualBitmap(IBitmap modifiedBitmap);
        void MarkHolistic();
        void MarkCommitted();
        void MarkUncommitted();
        VolumeImageHeader ReadVolumeImageHeader();
        void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader);
        VolumeImageHeaderLight ReadVolumeImageHeaderLight();
        void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight);
        /// <summary>
        /// This group edits both chains. The combined method adds to Replay's next list and sets
        /// the O3E next in one call, and SetRelatedSnapshotsAccordingToO3E sets both O3E neighbours
        /// at once.
        /// </summary>
        void AddNextSnapshotAccordingToReplay(IO3EVolumeSnapshot nextSnapshot);
        void ClearNextSnapshotsAccordingToReplay();
        void AddNextSnapshotAccordingToReplayAndSetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        void SetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        void SetPreviousSnapshotAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, bool updateInternalLinkage);
        void SetBaseToSelfInO3E();
        void SetRelatedSnapshotsAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage);
        void TakeLinkageFromO3E();
        O3ELinkage ReadO3ELinkage();
        void SetNeedsTakingLinkageFromO3E(bool needs);
        bool GetNeedsTakingLinkageFromO3E();
        void ResetPreviousSnapshot();
        /// <summary>
        /// A next snapshot can be removed by object or by name, so a caller holding only the name
        /// does not need to load the snapshot.
        /// </summary>
        void RemoveNextSnapshot(IO3EVolumeSnapshot nextSnapshot);
        void RemoveNextSnapshot(string nextSnapshotName);
        void ForceUpdateSpecification();
        void SetPreviousSnapshot(IO3EVolumeSnapshot previousSnapshot);
        /// <summary>
        /// The Individual variants stand beside the plain ones for both allocated blocks and
        /// maximum block offset. The offsets are unsigned 64-bit values.
        /// </summary>
        IBitmap GetAllocatedBlocks();
        IBitmap GetIndividualAllocatedBlocks();
        ulong GetMaxBlockOffset();
        ulong GetIndividualMaxBlockOffset();
        IBitmap GetIndividualBitmap();
        IBitmap GetWritableBitmap();
        IBitmap GetCumulativeBitmap();
    }
}
