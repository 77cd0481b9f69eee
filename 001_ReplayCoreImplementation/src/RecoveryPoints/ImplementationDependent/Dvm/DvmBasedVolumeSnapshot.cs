/*
 * Adapts one DVM file version, with an optional writable version layered over it, to the
 * implementation-independent volume snapshot contract. Most properties and metadata calls forward
 * to the file version and its specification. Parent and child snapshots are new wrappers around
 * the linked file versions, always built without a writable version. Reads go through index
 * readers opened by the repository's index manager: either the version's own index, or the chain
 * from this version down to its base. These are then wrapped in raw or block readers from the
 * repository's data factory. Calls that change links, the index file or the uncommitted mark flush
 * the file version right after; MarkCommitted and Delete do not flush here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm
{
    /// <summary>
    /// A volume snapshot stored as a file version of a DVM repository: its index (block offset to
    /// record id) stacked on the indexes of its parent versions, its header and other custom
    /// metadata in the file version's metadata.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    public sealed class DvmBasedVolumeSnapshot : IImplementationDependentVolumeSnapshot
    {
        /// <summary>
        /// Custom metadata key for the volume image header. ReadHeader, WriteHeader and
        /// UpdateWritable all use it, so the writable version's header sits under the same name in
        /// that version's own metadata.
        /// </summary>
        private const string HeaderMetadataName = "header";

        /// <summary>
        /// Creates the snapshot of a file version; <paramref name="writableFileVersion"/> is the version
        /// that holds what writable mounts wrote over it, or null when there is none.
        /// </summary>
        public DvmBasedVolumeSnapshot(IFileVersionInternal fileVersion, IFileVersionInternal writableFileVersion)
        {
            // Only the main version is required; a null writable version is accepted and checked
            // wherever it is used.
            if (fileVersion == null)
            {
                throw new ArgumentNullException("fileVersion");
            }

            FileVersion = fileVersion;
            WritableFileVersion = writableFileVersion;
        }

        public IFileVersionInternal FileVersion { get; private set; }

        public IFileVersionInternal WritableFileVersion { get; private set; }

        public Guid RepositoryId
        {
            get { return FileVersion.Repository.Id; }
        }

        public RepositoryType StorageType
        {
            get { return RepositoryType.Dvm; }
        }

        public ulong Number
        {
            get { return FileVersion.Number; }
        }

        public ulong ParentNumber
        {
            get { return FileVersion.Specification.ParentNumber; }
        }

        public ulong IndividualSize
        {
            get { return FileVersion.VersionSize; }
        }

        public ulong IndividualSizePlusIndividualWritableSize
        {
            // Example: an own size of 100 with a writable version of 30 gives 130; with no
            // writable version the result is just 100.
            get { return FileVersion.VersionSize + (WritableFileVersion != null ? WritableFileVersion.VersionSize : 0); }
        }

        public ulong Capacity
        {
            get { return FileVersion.TotalCapacity; }
        }

        public bool IsCompressed
        {
            get { return FileVersion.Specification.IsCompressed; }
        }

        public bool IsDeduplicated
        {
            get { return FileVersion.Specification.IsDeduped; }
        }

        public string EncryptionKeyId
        {
            get { return FileVersion.Specification.EncryptionKeyId; }
        }

        public DateTime UtcModifiedTimestamp
        {
            get { return FileVersion.Modified.UtcDateTime; }
        }

        /// <summary>
        /// A version with no parent number is a base; one whose parent number names no loaded
        /// version (or the disconnected marker) has lost its parent.
        /// </summary>
        public ImplementationDependentVolumeSnapshotStatus Status
        {
            get
            {
                ulong parentNumber = ParentNumber;
                if (parentNumber == FileVersionSpecification.NullVersionNumber)
                {
                    return ImplementationDependentVolumeSnapshotStatus.NoPrevious;
                }

                // Two cases report a lost parent: a parent number equal to the disconnected
                // marker, and an ordinary number for which the repository linked no parent version
                // object. Both set HasPrevious together with ParentNotFound.
                if (parentNumber == FileVersionSpecification.DisconnectedIncrementalVersionNumber || FileVersion.ParentVersion == null)
                {
                    return ImplementationDependentVolumeSnapshotStatus.HasPrevious | ImplementationDependentVolumeSnapshotStatus.ParentNotFound;
                }

                return ImplementationDependentVolumeSnapshotStatus.HasPrevious;
            }
        }

        public IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots
        {
            get
            {
                // Each call builds fresh wrappers with no writable version, so children seen here
                // never report HasWritable. ToList runs the projection once per call rather than
                // on every enumeration.
                return FileVersion.ChildVersions
                    .Cast<IFileVersionInternal>()
                    .Select(x => (IImplementationDependentVolumeSnapshot)new DvmBasedVolumeSnapshot(x, null))
                    .ToList();
            }
        }

        public IImplementationDependentVolumeSnapshot ParentSnapshot
        {
            get
            {
                // The cast gives null for a parent that is not an internal file version, which is
                // then reported as no parent, the same as a missing one.
                var parent = FileVersion.ParentVersion as IFileVersionInternal;
                return parent != null ? new DvmBasedVolumeSnapshot(parent, null) : null;
            }
        }

        public bool HasWritable
        {
            get { return WritableFileVersion != null; }
        }

        public T ReadCustomMetadata<T>(string name)
        {
            return FileVersion.ReadCustomMetadata<T>(name);
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            FileVersion.WriteCustomMetadata(name, value);
        }

        public IEnumerable<string> ReadCustomMetadataKeys()
        {
            return FileVersion.GetCustomMetadataKeys();
        }

        public IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder()
        {
            return new DvmVolumeImageHeaderHolder(this);
        }

        public VolumeImageHeader ReadHeader()
        {
            // Only the main version's header is read; a writable version's header is written
            // separately by UpdateWritable.
            return FileVersion.ReadCustomMetadata<VolumeImageHeader>(HeaderMetadataName);
        }

        public void WriteHeader(VolumeImageHeader header)
        {
            FileVersion.WriteCustomMetadata(HeaderMetadataName, header);
        }

        /// <summary>
        /// Points the version at a rebuilt index file; the caller deletes the old one.
        /// </summary>
        public void UpdateIndexFile(ulong newIndexFile)
        {
            // The new index id is set and flushed before control returns, so by the time the
            // caller removes the old file the version already records the new one.
            FileVersion.SetIndexFile(newIndexFile);
            FileVersion.Flush();
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The returned builder owns the version builder")]
        public IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters)
        {
            // ImageSize of the builder parameters becomes the version size; the other settings are
            // copied one to one.
            var fileVersionParameters = new FileVersionParameters
            {
                EncryptionKeyId = parameters.EncryptionKeyId,
                EnableCompression = parameters.EnableCompression,
                EnableDedupe = parameters.EnableDedupe,
                TotalCapacity = parameters.TotalCapacity,
                VersionSize = parameters.ImageSize
            };

            // The new version is created in the same file with this version's number as its
            // parent, so the result is an incremental over this snapshot. The version builder is
            // handed to the returned snapshot builder, which owns it from then on.
            IFileVersionBuilder versionBuilder = FileVersion.File.CreateVersion(fileVersionParameters, FileVersion.Number);
            return new DvmBasedVolumeSnapshotBuilder(versionBuilder);
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters)
        {
            throw new NotSupportedException("This functionality is for O3E-based repositories. Sorry.");
        }

        /// <summary>
        /// Raw records of this version's own index only (what this image added over its parent).
        /// </summary>
        public IImplementationDependentReadOnlyRawMount MountReadOnlyRaw()
        {
            // Opens only this version's index file, not the chain, so blocks inherited from
            // parents are absent from this mount.
            IFileVersionIndexReader indexReader = FileVersion.Repository.FileVersionIndexManager.OpenIndexForRead(FileVersion.Specification.IndexRpfsFileId);
            // If wrapping fails, CreateRawReader disposes the index reader before the exception
            // propagates.
            return new DvmBasedReadOnlyRawMount(CreateRawReader(indexReader));
        }

        /// <summary>
        /// Raw records of the whole volume: this version's index stacked on its parents'.
        /// </summary>
        public IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw()
        {
            // The chain covers this version and every parent down to the base, so every mapped
            // block of the volume is reachable.
            IFileVersionIndexReader indexReader = OpenIndexChain();
            return new DvmBasedReadOnlyFullRawMount(CreateRawReader(indexReader));
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The mount owns the reader")]
        public IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null)
        {
            // When previous writes are requested and a writable version exists, the chain starts
            // at the writable version's index and then continues through this version and its
            // parents; otherwise it starts at this version.
            IFileVersionIndexReader indexReader = includePreviousWrites && WritableFileVersion != null
                ? OpenIndexChain(WritableFileVersion)
                : OpenIndexChain();
            try
            {
                // The block data reader is created over the chain together with the snapshot's
                // encryption key id.
                var reader = FileVersion.Repository.FileVersionDataFactory.CreateReader(indexReader, EncryptionKeyId);
                // The records per buffer set the largest chunk into which the byte reader splits
                // each read.
                return new DvmBasedReadOnlyMount(new DvmFileVersionReader(reader, FileVersion.Repository.BufferService.RecordsPerBuffer));
            }
            catch
            {
                // The index reader is disposed here only on failure; on success it stays open
                // inside the returned mount.
                indexReader.Dispose();
                throw;
            }
        }

        public IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = null)
        {
            throw new NotSupportedException("Writable mounts are supported for O3E-based repositories only.");
        }

        /// <summary>
        /// Blocks written by the versions from this one down to (not including) <paramref name="olderSnapshot"/>.
        /// </summary>
        public IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites)
        {
            // A snapshot of another kind casts to null, so the walk below never stops early and
            // collects the indexes of the whole chain.
            var older = olderSnapshot as DvmBasedVolumeSnapshot;
            var indexFileIds = new List<ulong>();
            // The writable version's index goes first, ahead of this version's own.
            if (includePreviousWrites && WritableFileVersion != null)
            {
                indexFileIds.Add(WritableFileVersion.Specification.IndexRpfsFileId);
            }

            // Walks from this version toward the base, stopping before the version whose number
            // equals the older snapshot's. Example: for the chain 5→4→3 with an older snapshot of
            // 3, the indexes of 5 and 4 are collected.
            for (var current = FileVersion; current != null; current = current.ParentVersion as IFileVersionInternal)
            {
                if (older != null && current.Number == older.Number)
                {
                    break;
                }

                indexFileIds.Add(current.Specification.IndexRpfsFileId);
            }

            // Only the collected indexes are opened, with no separate base, so the bitmap holds
            // the blocks they map. The using block disposes the reader once GetAllocatedBlocks has
            // returned.
            using (var reader = CreateRawReader(FileVersion.Repository.FileVersionIndexManager.OpenPartialIndexChainForRead(indexFileIds, FileVersion.GetMaxTotalCapacity())))
            {
                return reader.GetAllocatedBlocks();
            }
        }

        public void Delete(CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            // The writable version is deleted first; if that call throws, the main version is left
            // undeleted.
            if (WritableFileVersion != null)
            {
                WritableFileVersion.Delete(cancellationToken, ignoreExceptions);
            }

            FileVersion.Delete(cancellationToken, ignoreExceptions);
        }

        public void SetParent(IImplementationDependentVolumeSnapshot parent, bool allowChangeSpecification = true)
        {
            // A null parent, or a parent of another kind (which casts to null), clears the
            // version's parent link.
            var dvmParent = parent as DvmBasedVolumeSnapshot;
            FileVersion.SetParent(dvmParent != null ? dvmParent.FileVersion : null, allowChangeSpecification);
            FileVersion.Flush();
        }

        public void AddChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            // The explicit cast throws InvalidCastException for a child of another kind; the link
            // change is flushed at once.
            FileVersion.AddChildVersion(((DvmBasedVolumeSnapshot)child).FileVersion);
            FileVersion.Flush();
        }

        public void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            FileVersion.DeleteChildVersion(((DvmBasedVolumeSnapshot)child).FileVersion);
            FileVersion.Flush();
        }

        /// <summary>
        /// A merged DVM version already holds a full index of its own; nothing to mark.
        /// </summary>
        public void MarkHolistic()
        {
        }

        public void MarkCommitted()
        {
            // Unlike MarkUncommitted, no flush follows here.
            FileVersion.MarkCommitted();
        }

        public void MarkUncommitted()
        {
            FileVersion.MarkUncommitted();
            FileVersion.Flush();
        }

        /// <summary>
        /// DVM versions keep no separate writable version until a writable mount makes one.
        /// </summary>
        public void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader)
        {
        }

        public void UpdateWritable(VolumeImageHeader volumeImageHeader)
        {
            if (WritableFileVersion != null)
            {
                // Only the writable version's header is replaced; without a writable version the
                // call does nothing.
                WritableFileVersion.WriteCustomMetadata(HeaderMetadataName, volumeImageHeader);
            }
        }

        /// <summary>
        /// Snapshots are made anew for the same file version (a parent's children, a child's parent); they are
        /// the same snapshot when they wrap the same file version.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DvmBasedVolumeSnapshot;
            // Two wrappers are equal if they hold the same object, or the same version number in
            // the same repository object. Equal snapshots therefore share a number, which makes
            // the number a valid hash below.
            return other != null && (ReferenceEquals(FileVersion, other.FileVersion)
                || (other.FileVersion.Number == FileVersion.Number && ReferenceEquals(other.FileVersion.Repository, FileVersion.Repository)));
        }

        public override int GetHashCode()
        {
            return FileVersion.Number.GetHashCode();
        }

        /// <summary>
        /// The file versions belong to their repository, which disposes them.
        /// </summary>
        public void Dispose()
        {
        }

        private IFileVersionIndexReader OpenIndexChain()
        {
            return OpenIndexChain(FileVersion);
        }

        /// <summary>
        /// The version's index stacked on its parents' down to the base version.
        /// </summary>
        private IFileVersionIndexReader OpenIndexChain(IFileVersionInternal head)
        {
            // The index manager is always taken from this version's repository, even when the head
            // is the writable version.
            IFileVersionIndexManager indexManager = FileVersion.Repository.FileVersionIndexManager;
            var incrementalIndexFileIds = new List<ulong>();
            IFileVersionInternal chainBase = head;
            // A head other than this version (the writable version) contributes its index first,
            // then the walk continues from this version. The writable version's own parent link is
            // not followed.
            if (head != FileVersion)
            {
                incrementalIndexFileIds.Add(head.Specification.IndexRpfsFileId);
                chainBase = FileVersion;
            }

            // Adds the index of each version that has a parent, newest first, and leaves chainBase
            // on the version without one, whose index becomes the base. Example: for 7→6→5 with 5
            // a base, the incremental ids are those of 7 and 6, and the base is 5's.
            while (chainBase.ParentVersion != null)
            {
                incrementalIndexFileIds.Add(chainBase.Specification.IndexRpfsFileId);
                chainBase = (IFileVersionInternal)chainBase.ParentVersion;
            }

            // A base version with no writable head has no incrementals and opens its single index
            // directly. Otherwise the chain reader gets the incremental ids, the base id and the
            // capacity from GetMaxTotalCapacity.
            return incrementalIndexFileIds.Count == 0
                ? indexManager.OpenIndexForRead(chainBase.Specification.IndexRpfsFileId)
                : indexManager.OpenIndexChainForRead(incrementalIndexFileIds, chainBase.Specification.IndexRpfsFileId, FileVersion.GetMaxTotalCapacity());
        }

        private IFileVersionRawReader CreateRawReader(IFileVersionIndexReader indexReader)
        {
            try
            {
                // The data factory's raw reader is paired with the key size reported by the
                // repository's volume manager.
                return new DvmFileVersionRawReader(FileVersion.Repository.FileVersionDataFactory.CreateRawReader(indexReader), FileVersion.Repository.VolumeManager.KeySize);
            }
            catch
            {
                // Disposing on failure keeps the index reader from leaking, since no wrapper took
                // ownership of it.
                indexReader.Dispose();
                throw;
            }
        }
    }
}
