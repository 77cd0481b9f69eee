/*
 * Presents one volume image backup record as an implementation-dependent volume snapshot. The
 * constructor captures the record's summary and volume paths, and it derives the Id from the agent
 * id, driver volume id and epoch number. Everything else is resolved lazily and cached. Metadata
 * and header are read from the first volume path through a disk layout helper, parent and children
 * are looked up in the repository's snapshot registry, and status is derived from the parent
 * chain. Mounts and change queries build readers through the property-injected factories, while
 * calls that would create, relink or delete snapshots throw.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    using global::Replay.Common.Contracts;
    using global::Replay.Common.Contracts.Repositories;
    using global::Replay.Common.Contracts.VirtualDiskDriver;
    using global::Replay.Common.Containers.Contracts.Collections;
    using global::Replay.Core.Contracts.Backup;
    using global::Replay.Core.Contracts.Backup.Locations;
    using global::Replay.Core.Contracts.BackupStorage;
    using global::Replay.Core.Contracts.RecoveryPoints;
    using global::Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using global::Replay.Core.Contracts.Repositories.FileAbstraction;
    using global::Replay.Core.Implementation.Backup;
    using global::Replay.Core.Implementation.BackupStorage;
    using global::Replay.Core.Contracts.Utilities;

    public sealed class BackupBasedVolumeSnapshot : IBackupBasedVolumeSnapshot
    {
        /// <summary>
        /// Each lazily computed value has its own lock. GetStatus reads ParentSnapshot while
        /// _statusLock is held, which takes _previousSnapshotLock, and the parent's Status then
        /// takes the parent's own locks.
        /// </summary>
        private readonly object _headerLock = new object();
        private readonly BackupLocation _metadataLocation;
        private readonly object _nextSnapshotLock = new object();
        private readonly object _statusLock = new object();
        private readonly object _previousSnapshotLock = new object();
        private readonly IList<VolumeImageComponentPath> _volumePaths;
        private readonly IBackupSnapshotRegistry _volumeSnapshotRegistry;
        private readonly VolumeImageBackupInfo _backupInfo;
        private readonly VolumeImageBackupSummary _volumeSummary;
        private VolumeImageHeader _header;
        /// <summary>
        /// These volatile flags pair with double-checked locking: the cached value is assigned
        /// before its flag is set, so a reader that sees the flag as true also sees the value.
        /// </summary>
        private volatile bool _isStatusInitialized;
        private volatile bool _isNextSnapshotInitialized;
        private volatile bool _isParentSnapshotsInitialized;
        private ImplementationDependentVolumeSnapshotStatus _status;
        private IEnumerable<IBackupBasedVolumeSnapshot> _nextSnapshots;
        private IBackupBasedVolumeSnapshot _previousSnapshot;
        private VolumeImageBackupMetadata _volumeMetadata;
        private BackupBasedWritableMount _writableMount;

        public BackupBasedVolumeSnapshot(IBackupRepository backupRepository, VolumeImageBackupInfo backupInfo, BackupLocation metadataLocation)
        {
            Repository = backupRepository;
            _backupInfo = backupInfo;
            _metadataLocation = metadataLocation;
            _volumeSummary = _backupInfo.VolumeImageBackupSummary;
            _volumePaths = _backupInfo.VolumePaths;
            _volumeSnapshotRegistry = Repository.VolumeSnapshotRegistry;

            // The Id has the form agent#volume:epoch. FindPreviousSnapshot rebuilds the same form
            // to locate the predecessor in the registry.
            Id = MakeBackupBasedVolumeSnapshotId(_volumeSummary.AgentId, _volumeSummary.DriverVolumeId, _volumeSummary.EpochNumber);
            // Starts as an empty list, which ChildSnapshots replaces with the registry result on
            // first access.
            _nextSnapshots = new List<IBackupBasedVolumeSnapshot>();
        }

        /// <summary>
        /// The factories are assigned by property injection after construction and are used without
        /// null checks, so the factory a call needs must be set before VolumeMetadata, a mount or a
        /// change query is used.
        /// </summary>
        [ExternalDependency]
        public IDiskLayoutHelperFactory DiskLayoutHelperFactory { get; set; }

        [ExternalDependency]
        public IBackupFilesReaderWriterFactory BackupFilesReaderWriterFactory { get; set; }

        [ExternalDependency]
        public IBackupFilesReaderRawFactory BackupFilesReaderRawFactory { get; set; }

        public IBackupRepository Repository { get; private set; }

        public VolumeImageBackupInfo BackupInfo
        {
            get { return _backupInfo; }
        }

        public bool IsOrphaned
        {
            get { return Status.HasFlag(ImplementationDependentVolumeSnapshotStatus.Orphaned); }
        }

        public VolumeImageBackupMetadata VolumeMetadata
        {
            get
            {
                // Nothing is cached when there are no volume paths or the read yields null, so the
                // next call tries again.
                if (_volumeMetadata == null)
                {
                    var diskLayoutHelper = DiskLayoutHelperFactory.Create(_metadataLocation);
                    // The metadata is read from the first volume path alone; any other paths are
                    // not consulted here.
                    var volumePath = _volumePaths.FirstOrDefault();

                    if (volumePath != null)
                    {
                        _volumeMetadata = diskLayoutHelper.ReadObject<VolumeImageBackupMetadata>(volumePath.Path);
                    }
                }

                return _volumeMetadata;
            }
        }

        #region IBackupBasedVolumeSnapshot Members

        public string Id { get; private set; }

        public Guid AgentId
        {
            get { return _volumeSummary.AgentId; }
        }

        /// <summary>
        /// Number is a hash of agent id, volume id and epoch, not the epoch itself. In this code it
        /// is compared only for equality, as FindNextSnapshots does against ParentNumber.
        /// </summary>
        public ulong Number
        {
            get
            {
                return GetNumber(_volumeSummary.EpochNumber);
            }
        }
        public Guid VolumeId
        {
            get { return _volumeSummary.DriverVolumeId; }
        }

        public Guid RepositoryId
        {
            get { return Repository.Id; }
        }

        public ulong IndividualSize
        {
            get { return _volumeSummary.ImageSize; }
        }

        /// <summary>
        /// Equal to IndividualSize because backup-based snapshots report no writable part
        /// (HasWritable is false).
        /// </summary>
        public ulong IndividualSizePlusIndividualWritableSize
        {
            get { return _volumeSummary.ImageSize; }
        }

        public ulong Capacity
        {
            get { return _volumeSummary.TotalCapacity; }
        }

        /// <summary>
        /// Fixed values: every backup-based snapshot reports itself as compressed and deduplicated,
        /// whatever its summary says.
        /// </summary>
        public bool IsCompressed
        {
            get { return true; }
        }

        public bool IsDeduplicated
        {
            get { return true; }
        }

        public string EncryptionKeyId
        {
            get
            {
                return _volumeSummary.EncryptionKeyId;
            }
        }

        public DateTime UtcModifiedTimestamp
        {
            get { return _volumeSummary.UtcModifiedTimestamp; }
        }

        #endregion
        
        #region IBackupVolumeSnapshot Members
        
        public RepositoryType StorageType
        {
            get { return RepositoryType.BackupSystem; }
        }

        public VolumeImageBackupSummary VolumeSummary
        {
            get
            {
                return _volumeSummary;
            }
        }

        public VolumeImageHeader Header
        {
            get
            {
                return ReadHeader();
            }
        }

        #endregion

        #region IImplementationDependentVolumeSnapshot Members

        /// <summary>
        /// Computed once by GetStatus and then cached, so later registry changes, such as a parent
        /// appearing, are not reflected.
        /// </summary>
        public ImplementationDependentVolumeSnapshotStatus Status
        {
            get
            {
                if (!_isStatusInitialized)
                {
                    lock (_statusLock)
                    {
                        if (!_isStatusInitialized)
                        {
                            _status = GetStatus();
                            _isStatusInitialized = true;
                        }
                    }
                }

                return _status;
            }
        }

        /// <summary>
        /// Cached after the first lookup, including a null result, so a missing parent stays
        /// missing for the lifetime of this instance.
        /// </summary>
        public IImplementationDependentVolumeSnapshot ParentSnapshot
        {
            get
            {
                if (!_isParentSnapshotsInitialized)
                {
                    lock (_previousSnapshotLock)
                    {
                        if (!_isParentSnapshotsInitialized)
                        {
                            _previousSnapshot = FindPreviousSnapshot();
                            _isParentSnapshotsInitialized = true;
                        }
                    }
                }

                return _previousSnapshot;
            }
        }

        /// <summary>
        /// The first access replaces the empty list with a materialized registry query, which does
        /// not follow later registry changes.
        /// </summary>
        public IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots
        {
            get
            {
                if (!_isNextSnapshotInitialized)
                {
                    lock (_nextSnapshotLock)
                    {
                        if (!_isNextSnapshotInitialized)
                        {
                            _nextSnapshots = FindNextSnapshots();
                            _isNextSnapshotInitialized = true;
                        }
                    }
                }

                return _nextSnapshots;
            }
        }

        /// <summary>
        /// Hashed in the same way as Number, so for a snapshot whose previous epoch is 0 this is
        /// still a hash value, not 0.
        /// </summary>
        public ulong ParentNumber
        {
            get
            {
                return GetNumber(_volumeSummary.PreviousEpochNumber);
            }
        }

        public bool HasWritable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The header comes from the volume metadata's ImageHeader. When no metadata is available
        /// the field stays null, and the next call retries.
        /// </summary>
        public VolumeImageHeader ReadHeader()
        {
            if (_header == null)
            {
                lock (_headerLock)
                {
                    if (_header == null)
                    {
                        var volumeMetadata = VolumeMetadata;
                        _header = volumeMetadata != null ? volumeMetadata.ImageHeader : null;
                    }
                }
            }

            return _header;
        }

        /// <summary>
        /// Only replaces the cached header under the same lock. Nothing is written to the metadata
        /// location, so the change lasts only for this instance.
        /// </summary>
        public void WriteHeader(VolumeImageHeader header)
        {
            lock (_headerLock)
            {
                _header = header;
            }
        }

        public IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters)
        {
            throw new NotImplementedException();
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both raw mount calls wrap a new reader from the injected raw factory, and the read-only
        /// and full variants return the same mount type.
        /// </summary>
        public IImplementationDependentReadOnlyRawMount MountReadOnlyRaw()
        {
            var reader = CreateBackupFileReaderRaw();

            return new BackupBasedReadOnlyRawMount(reader);
        }

        public IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw()
        { 
            var reader = CreateBackupFileReaderRaw();
 
            return new BackupBasedReadOnlyRawMount(reader);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ok")]
        public IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = default(MountFlags?))
        {
            // mountFlags is not used. The reader is handed to the reader-writer, whose Dispose
            // disposes it.
            var reader = CreateBackupFileReaderWriter(includePreviousWrites);
            var readerWriter = new BackupVolumeSnapshotReaderWriter(this, reader);
            
            return new BackupBasedReadOnlyMount(readerWriter);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ok")]
        public IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = default(MountFlags?))
        {
            // At most one writable mount is kept. A previous one is disposed before its
            // replacement is created, even if a caller still holds it, and the snapshot's Dispose
            // releases the last one.
            if (_writableMount != null)
            {
                _writableMount.Dispose();
                _writableMount = null;
            }

            // Opened writable, without previous writes layered in.
            var reader = CreateBackupFileReaderWriter(false, true);
            var readerWriter = new BackupVolumeSnapshotReaderWriter(this, reader);
            _writableMount = new BackupBasedWritableMount(readerWriter);

            return _writableMount;
        }

        /// <summary>
        /// Gets the changed blocks since the older snapshot.
        /// </summary>
        /// <param name="olderSnapshot">The volume snapshot.</param>
        /// <param name="includePreviousWrites">if set to <c>true</c> [include previous writes].</param>
        public IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites)
        {
            // Only the changes written on top of this same snapshot can be reported. The older
            // snapshot must be this instance and includePreviousWrites must be true; otherwise
            // NotSupportedException is thrown.
            if ((olderSnapshot != this) || (!includePreviousWrites))
            {
                throw new NotSupportedException("can get changed blocks only for previous writes");
            }

            // This reader exists only to compute the bitmap and is disposed before the method
            // returns.
            using (var reader = CreateBackupFileReaderWriter(includePreviousWrites))
            {
                return reader.GetChangedBlocks();
            }
        }

        public void Delete(CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            throw new NotImplementedException();
        }

        public void SetParent(
            IImplementationDependentVolumeSnapshot parent,
            bool allowChangeSpecification = true)
        {
            throw new NotImplementedException();
        }

        public void AddChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            throw new NotImplementedException();
        }

        public void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
        }

        public void MarkHolistic()
        {
        }

        public void MarkCommitted()
        {
        }

        public void MarkUncommitted()
        {
        }

        public void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader)
        {
        }

        public void UpdateWritable(VolumeImageHeader volumeImageHeader)
        {
        }

        /// <summary>
        /// Returns default(T) when the metadata, its custom dictionary or the key is missing. A
        /// stored value of another type makes the cast throw InvalidCastException.
        /// </summary>
        public T ReadCustomMetadata<T>(string name)
        {
            var volumeMetadata = VolumeMetadata;
            var customMetadata = volumeMetadata != null ? volumeMetadata.CustomMetadata : null;

            if (customMetadata != null && customMetadata.ContainsKey(name)) return (T)customMetadata[name];
            else return default(T);
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {

        }

        /// <summary>
        /// Empty when the metadata cannot be read; otherwise the keys of the custom metadata
        /// dictionary.
        /// </summary>
        public IEnumerable<string> ReadCustomMetadataKeys()
        {
            var volumeMetadata = VolumeMetadata;
            return volumeMetadata != null ? volumeMetadata.CustomMetadata.Keys : Enumerable.Empty<string>();
        }

        public IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder()
        {
            throw new NotSupportedException("This is not supported by backup-based snapshots");
        }

        public void UpdateIndexFile(ulong newIndexFile)
        {
            throw new NotSupportedException("This functionality is for DVM-based repositories. Sorry.");
        }

        #endregion


        /// <summary>
        /// Releases only the writable mount kept by MountWritable; readers given to read-only
        /// mounts are disposed through their reader-writers.
        /// </summary>
        public void Dispose()
        {
            if(_writableMount != null)
            {
                _writableMount.Dispose();
                _writableMount = null;
            }
        }

        /// <summary>
        /// For agent A, volume V and epoch 7 the result is "A#V:7", with both Guids in their
        /// default hyphenated form; invariant culture keeps the epoch digits independent of the
        /// current culture.
        /// </summary>
        public static string MakeBackupBasedVolumeSnapshotId(Guid agentId, Guid driverVolumeId, uint driverEpochNumber)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}#{1}:{2}",
                agentId,
                driverVolumeId,
                driverEpochNumber);
        }

        #region IVolumeSnapshot Members

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic",
            Justification = "Ok")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Ok")]
        public IBitmap GetAllocatedBlocks()
        {
            throw new NotImplementedException();
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic",
            Justification = "Ok")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Ok")]
        public ulong GetMaxBlockOffset()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Helper methods

        private IBackupBasedVolumeSnapshot FindPreviousSnapshot()
        {
            // Epoch number 0 marks a snapshot with no predecessor. Otherwise the predecessor's id
            // is rebuilt from the same agent and volume with the previous epoch, and the
            // registry's answer is returned; GetStatus treats a null result as orphaned.
            if (_volumeSummary.PreviousEpochNumber != 0)
            {
                var previousSnapId = MakeBackupBasedVolumeSnapshotId(
                    _volumeSummary.AgentId,
                    _volumeSummary.DriverVolumeId,
                    _volumeSummary.PreviousEpochNumber);

                return _volumeSnapshotRegistry.GetVolumeSnapshot(previousSnapId);
            }

            return null;
        }

        private IEnumerable<IBackupBasedVolumeSnapshot> FindNextSnapshots()
        {
            // Children are the snapshots of the same agent and volume whose ParentNumber equals
            // this Number, that is, whose previous epoch hashes to the same value as this epoch.
            var allSnapsInTheChain = _volumeSnapshotRegistry.GetVolumeSnapshots(
                _volumeSummary.AgentId,
                _volumeSummary.DriverVolumeId);

            return allSnapsInTheChain.Where(x => x.ParentNumber == Number).ToList();
        }

        private IBackupFileReaderWriter CreateBackupFileReaderWriter(bool includePreviousWrites = false, bool writable = false)
        {
            var reader = BackupFilesReaderWriterFactory.CreateReaderWriter(
                this,
                Repository.Configuration.Locations,
                includePreviousWrites,
                writable
                );

            return reader;
        }

        private IBackupFileReaderRaw CreateBackupFileReaderRaw()
        {
            var reader = BackupFilesReaderRawFactory.CreateReader(
                this,
                Repository.Configuration.Locations);

            return reader;
        }

        private ulong GetNumber(uint epoch)
        {
            // Agent id, volume id and epoch are concatenated with no separator, and the string's
            // hash code is converted to ulong. Snapshots with equal agent, volume and epoch
            // therefore get equal numbers.
            return (ulong)(_volumeSummary.AgentId + "" + _volumeSummary.DriverVolumeId + "" + epoch).GetHashCode();
        }

        /// <summary>
        /// Epoch 0 gives NoPrevious. Otherwise the status is HasPrevious, plus Orphaned when the
        /// parent is missing or itself orphaned, and this check walks up the chain. For example,
        /// with epochs 1←2←3 and epoch 1 absent from the registry, 2 becomes HasPrevious|Orphaned
        /// and 3 inherits Orphaned from 2.
        /// </summary>
        private ImplementationDependentVolumeSnapshotStatus GetStatus()
        {
            ImplementationDependentVolumeSnapshotStatus status;

            if (_volumeSummary.PreviousEpochNumber == 0)
            {
                status = ImplementationDependentVolumeSnapshotStatus.NoPrevious;
            }
            else
            {
                status = ImplementationDependentVolumeSnapshotStatus.HasPrevious;

                if (ParentSnapshot == null || ParentSnapshot.Status.HasFlag(ImplementationDependentVolumeSnapshotStatus.Orphaned))
                {
                    status |= ImplementationDependentVolumeSnapshotStatus.Orphaned;
                }
            }

            return status;
        }

        #endregion
    }
}
