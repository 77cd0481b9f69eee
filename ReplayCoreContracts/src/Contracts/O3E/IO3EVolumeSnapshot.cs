/*
 * Declares one volume snapshot in an O3E repository and its place in a chain. Behind it are a
 * single PreviousSnapshot and a PreviousSyntheticBaseSnapshot, and ahead of it any number of
 * NextSnapshots, so the links form a tree. Callers read or write through the reader objects it
 * hands out, query block bitmaps, and keep custom metadata and volume image headers. They also
 * mark its commit state and start the next snapshot with CreateNextSnapshot, which returns an
 * IO3EVolumeSnapshotBlank rather than a snapshot.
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
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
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
using Replay.Core.Contracts.O3E.MetadataCaching;
using Replay.Core.Contracts.O3E.Relocating;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.O3E.SnapshotMetadata;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.O3E
{
    public interface IO3EVolumeSnapshot
    {
        event Action<ulong, ulong> SnapshotSizeUpdated;
        SnapshotIdentifier SnapshotIdentifier { get; }
        O3EVolumeSnapshotStatus Status { get; }
        IO3EVolumeSnapshot PreviousSnapshot { get; }
        IO3EVolumeSnapshot PreviousSyntheticBaseSnapshot { get; }
        IEnumerable<IO3EVolumeSnapshot> NextSnapshots { get; }
        O3EVolumeSnapshotSpecification Specification { get; }
        bool HasWritable { get; }
        ulong TotalSnapshotSize { get; }
        bool Incomplete { get; }
        bool Deleted { get; }
        IO3EVolumeSnapshotReader StartReading();
        IO3EVolumeSnapshotReader StartReadingWithPreviousWrites();
        /// <summary>
        /// Only the writing method returns a reader-writer. The two reading methods return plain
        /// readers, the second named for including previous writes.
        /// </summary>
        IO3EVolumeSnapshotReaderWriter StartWriting();
        void Delete();
        /// <summary>
        /// The snapshot to compare against is passed in, and includePreviousWrites has no default,
        /// so every caller must choose it.
        /// </summary>
        IBitmap GetChangedBlocksSince(IO3EVolumeSnapshot snapshot, bool includePreviousWrites);
        /// <summary>
        /// When called through this interface, reuseExistingClone defaults to false. The result is
        /// a blank whose file creation action the caller still has to run.
        /// </summary>
        IO3EVolumeSnapshotBlank CreateNextSnapshot(Guid agentId, Guid driverVolumeId, uint epochNumber, bool reuseExistingClone = false);
        /// <summary>
        /// StartIntegrityVerification and StartDataReadVerification return Tasks and take a token
        /// and a progress callback. VerifySpecificationIntegrity returns nothing to await.
        /// </summary>
        Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress);
        Task StartDataReadVerification(CancellationToken cancellationToken, ProgressCallback progress);
        void VerifySpecificationIntegrity();
        T ReadCustomMetadata<T>(string name);
        void WriteCustomMetadata<T>(string name, T value);
        IEnumerable<string> ReadCustomMetadataKeys();
        void UpdateModifiedTimestamp();
        void UpdateWritableSize(ulong bytesWritten);
        void UpdateWritableBitmap(IBitmap writableBitmap);
        void UpdateIndividualBitmap(IBitmap modifiedBitmap);
        void MarkCommitted();
        void MarkUncommitted();
        void MarkIncomplete();
        VolumeImageHeader ReadVolumeImageHeader();
        void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader);
        VolumeImageHeaderLight ReadVolumeImageHeaderLight();
        void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight);
        /// <summary>
        /// AddNextSnapshot, RemoveNextSnapshot and SetPreviousSnapshot each edit one direction of a
        /// link. The contract does not keep a next entry and the matching previous entry in step,
        /// so a caller that relinks snapshots must update both sides.
        /// </summary>
        void AddNextSnapshot(IO3EVolumeSnapshot nextSnapshot);
        void RemoveNextSnapshot(IO3EVolumeSnapshot nextSnapshot);
        /// <summary>
        /// This overload removes a next snapshot by name, for one known only by its name rather
        /// than as an object.
        /// </summary>
        void RemoveNextSnapshot(string nextSnapshotName);
        void ForceUpdateSpecification();
        /// <summary>
        /// Like ResolvePreviousSyntheticBaseSnapshot, it takes no arguments and returns nothing, so
        /// the resolved base is read afterwards through PreviousSyntheticBaseSnapshot.
        /// </summary>
        void ForceResolvePreviousSyntheticBase();
        /// <summary>
        /// Each progress callback delivers a ulong and a string.
        /// </summary>
        void MergeWithSyntheticBase(Action<ulong, string> progressCallback);
        void SetPreviousSnapshot(IO3EVolumeSnapshot previousSnapshot);
        void SetPreviousSyntheticBase(IO3EVolumeSnapshot previousSyntheticBaseSnapshot);
        void ResolvePreviousSyntheticBaseSnapshot();
        IBitmap GetAllocatedBlocks();
        IBitmap GetIndividualAllocatedBlocks();
        ulong GetMaxBlockOffset();
        ulong GetIndividualMaxBlockOffset();
        IBitmap GetIndividualBitmap();
        IBitmap GetWritableBitmap();
        /// <summary>
        /// includePreviousSyntheticBaseBitmap defaults to true, so a bare call asks for the
        /// previous synthetic base's bitmap to be included. Pass false to leave it out.
        /// </summary>
        IBitmap GetCumulativeBitmap(bool includePreviousSyntheticBaseBitmap = true);
    }
}
