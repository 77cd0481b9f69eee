namespace Replay.Core.Contracts.RecoveryPoints.ImplementationDependent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    /// A volume snapshot as the repository that stores it knows it; the volume image is built on top of it.
    /// </summary>
    public interface IImplementationDependentVolumeSnapshot : IDisposable, ICustomMetadata
    {
        /// <summary>
        /// Gets the id of the repository that stores the snapshot.
        /// </summary>
        Guid RepositoryId { get; }

        /// <summary>
        /// Gets the kind of repository that stores the snapshot.
        /// </summary>
        RepositoryType StorageType { get; }

        /// <summary>
        /// Gets the epoch number of the snapshot.
        /// </summary>
        ulong Number { get; }

        /// <summary>
        /// Gets the epoch number of the parent snapshot; 0 for a base snapshot.
        /// </summary>
        ulong ParentNumber { get; }

        /// <summary>
        /// Gets the size of the data stored for this snapshot alone.
        /// </summary>
        ulong IndividualSize { get; }

        ulong IndividualSizePlusIndividualWritableSize { get; }

        ulong Capacity { get; }

        bool IsCompressed { get; }

        bool IsDeduplicated { get; }

        string EncryptionKeyId { get; }

        DateTime UtcModifiedTimestamp { get; }

        ImplementationDependentVolumeSnapshotStatus Status { get; }

        IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots { get; }

        IImplementationDependentVolumeSnapshot ParentSnapshot { get; }

        /// <summary>
        /// Gets whether the snapshot has a writable version (written to by a writable mount).
        /// </summary>
        bool HasWritable { get; }

        IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder();

        VolumeImageHeader ReadHeader();

        void WriteHeader(VolumeImageHeader header);

        /// <summary>
        /// Replaces the index file of the snapshot with the file of this id.
        /// </summary>
        void UpdateIndexFile(ulong newIndexFile);

        IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters);

        IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters);

        IImplementationDependentReadOnlyRawMount MountReadOnlyRaw();

        IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw();

        IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null);

        IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = null);

        IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites);

        void Delete(CancellationToken cancellationToken, bool ignoreExceptions = false);

        void SetParent(IImplementationDependentVolumeSnapshot parent, bool allowChangeSpecification = true);

        void AddChildSnapshot(IImplementationDependentVolumeSnapshot child);

        void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child);

        /// <summary>
        /// Marks the snapshot as holding the whole volume by itself (a merged base).
        /// </summary>
        void MarkHolistic();

        void MarkCommitted();

        void MarkUncommitted();

        void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader);

        void UpdateWritable(VolumeImageHeader volumeImageHeader);

        IEnumerable<string> ReadCustomMetadataKeys();
    }
}
