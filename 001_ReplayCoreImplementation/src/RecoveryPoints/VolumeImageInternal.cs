namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.VirtualDiskDriver;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.HyperV;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Repositories.FileAbstraction;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.RecoveryPoints.Components;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Contracts.VSphere.DiskVolumes;
    using Common.Contracts.Metadata.Cluster;
    using Replay.Core.Implementation.Replication;
    using Replay.Core.Implementation.Repositories;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Represents a state of computer at specific time in the past
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "In this case it's too complicated to worry about disposing every volume image, and SemaphoreSlim is a lightweight object anyway")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "You are right; someway we will refactor this")]
    public abstract class VolumeImageInternal : IVolumeImageInternal
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWhiteLabelingService _whiteLabelingService;

        private readonly AgentAssociation _agentAssociation;

        /// <summary>
        /// Guards the pinned flag together with the HasWritable check.
        /// </summary>
        private readonly object _pinLock = new object();

        /// <summary>
        /// Serializes every mount and the index swap in TryReplaceIndexFile.
        /// </summary>
        private readonly object _mountLock = new object();
        private readonly IVolumeImageRepositoryMonitor _repositoryStatusMonitor;
        private readonly Lazy<int> _hashCode;

        /// <summary>
        /// Serializes header and custom metadata access within this process, on top of the metadata
        /// lock taken on the image.
        /// </summary>
        private readonly object _metadataLock = new object();

        private ManualResetEventSlim _writableUnmounted;
        private VolumeImageLockContainer _lockContainer;

        // set when a writable version is pinned.
        private volatile bool _writablePinned;

        private volatile VolumeImageStatus _status;

        // The list is stored backwards: to get full sibling chain 
        // you need to go backwards from the first (base) image
        private IVolumeImage _previousImage;

        // This list is alive if any image in the list has a reference.
        // This means the next image is a child of this image
        private List<IVolumeImage> _nextImages;

        /// <summary>
        /// Both flags hold 0 or 1 and change only through Interlocked. OnVolumeImageDeleteRequested
        /// sets _deleteRequested; Dispose sets _disposed.
        /// </summary>
        private int _deleteRequested;
        private int _disposed;

        /// <summary>
        /// Guards lock additions and removals against deletion and index replacement.
        /// </summary>
        private object _deletionLock;

        /// <summary>
        /// At most one queued index replacement; see EnqueueIndexReplacingWithCallback.
        /// </summary>
        private Action<bool> _indexReplacingAction;

        private IImplementationDependentVolumeSnapshot _implementationDependentVolumeSnapshot;

        /// <summary>
        /// Cache for IsSnapshotConsistent, valid only once _isCustomMetadataObtained is true.
        /// </summary>
        private bool _isSnapshotConsistent;

        private bool _isCustomMetadataObtained;

        /// <summary>
        /// Initializes a new instance of the VolumeImage class by resolving related volume images and snapshots.
        /// </summary>
        /// <param name="volumeSnapshot">raw volume snapshot associated with this volume image</param>
        /// <param name="repositoryInfo">Repository summary info</param>
        protected VolumeImageInternal(IImplementationDependentVolumeSnapshot volumeSnapshot,
            RepositorySummaryInfo repositoryInfo,
            AgentAssociation agentAssociation,
            IWhiteLabelingService whiteLabelingService,
            IVolumeImageRepositoryMonitor repositoryStatusMonitor)
        {
            if (agentAssociation == null)
            {
                throw new VolumeImageAgentIsMissingException();
            }

            _lockContainer = new VolumeImageLockContainer();
            _implementationDependentVolumeSnapshot = volumeSnapshot;
            _agentAssociation = agentAssociation;
            _whiteLabelingService = whiteLabelingService;
            _repositoryStatusMonitor = repositoryStatusMonitor;
            // Reads through VolumeSnapshot, so it must come after the snapshot assignment above.
            _status = (VolumeImageStatus)VolumeSnapshot.Status;
            _nextImages = new List<IVolumeImage>();

            // Starts signaled, so WaitForWritableDismount returns at once while there is no
            // writable mount.
            _writableUnmounted = new ManualResetEventSlim(true);
            _deletionLock = new object();
            // Lazy because the hash reads abstract members (Size, EpochNumber) that a derived
            // class may not have set up while this constructor runs.
            _hashCode = new Lazy<int>(GetHashCodeInternal);

            RepositoryInfo = repositoryInfo;
        }

        /// <summary>
        /// Fires when image is deleted
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        public event Action<IVolumeImage> Deleted;

        /// <summary>
        /// Fires when image has been uncommited
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        public event Action<IVolumeImage> MarkedUncommited;

        /// <summary>
        /// Gets the volume image identifier.
        /// </summary>
        /// <value>
        /// The volume image identifier.
        /// </value>
        public string Id
        {
            get { return VolumeImageIdGenerator.GenerateVolumeImageIdFor60X(RepositoryId, AgentId, DriverVolumeId, EpochNumber); }
        }

        public string ReallyUniqueId
        {
            get
            {
                // Id is built only from repository, agent, volume and epoch, so images sharing
                // those share an Id; the creation time, formatted with the current culture, tells
                // them apart.
                return Id + ":" + UtcCreatedTimestamp;
            }
        }

        public bool IsOrphaned
        {
            get
            {
                return (Status & VolumeImageStatus.ParentNotFound) == VolumeImageStatus.ParentNotFound;
            }
        }

        /// <summary>
        /// Gets volume id of the driver that generated the volume image
        /// </summary>
        public abstract Guid DriverVolumeId { get; }

        /// <summary>
        /// Gets sequence number of the volume image (increments from 1 within each volume)
        /// </summary>
        public abstract uint EpochNumber { get; }

        /// <summary>
        /// Gets sequence number of modified blocks comparing to the previous image
        /// </summary>
        public abstract uint PreviousEpochNumber { get; }

        /// <summary>
        /// Gets a value indicating whether this image has no previous image.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is base image; otherwise, <c>false</c>.
        /// </value>
        public bool IsBaseImage
        {
            // Reads the stored flags only, not the snapshot flag that Status adds.
            get { return _status.HasFlag(VolumeImageStatus.BaseImage); }
        }

        /// <summary>
        /// Gets the name of the volume this image is relative to
        /// </summary>
        public abstract VolumeName VolumeName { get; }

        /// <summary>
        /// Gets display name of the volume
        /// </summary>
        public abstract string VolumeDisplayName { get; }

        /// <summary>
        /// Gets the protection group name.
        /// </summary>
        /// <value>
        /// The protection group name.
        /// </value>
        public abstract string ProtectionGroupName { get; }

        /// <summary>
        /// Gets the names of the volumes related to this one (i.e. the names of volumes that are also backed up alongside this one).
        /// </summary>
        /// <value>
        /// The dependent volume names.
        /// </value>
        public abstract VolumeNameCollection DependentVolumeNames { get; }

        /// <summary>
        /// Gets the status of this volume image instance.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public VolumeImageStatus Status
        {
            get
            {
                var status = _status;
                // A ParentNotFound flag on the snapshot is added to the result but not stored, so
                // it disappears once the snapshot clears it.
                if (_implementationDependentVolumeSnapshot.Status.HasFlag(ImplementationDependentVolumeSnapshotStatus.ParentNotFound))
                {
                    status |= VolumeImageStatus.ParentNotFound;
                }
                else if (_status.HasFlag(VolumeImageStatus.ParentNotFound)
                    && PreviousEpochNumber != 0
                    && PreviousImage != null
                    && !PreviousImage.Status.HasFlag(VolumeImageStatus.ParentNotFound))
                {
                    _status &= ~VolumeImageStatus.ParentNotFound;
                    status = _status;
                }

                return status;
            }
        }

        /// <summary>
        /// Gets id of the host this volume image is associated with
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        public abstract string HostName { get; }

        /// <summary>
        /// Gets replay timestamp for this volume image
        /// </summary>
        public abstract DateTime UtcCreatedTimestamp { get; }

        public Guid RepositoryId
        {
            get { return VolumeSnapshot.RepositoryId; }
        }

        public abstract VolumeImageHeaderLight HeaderLight { get; }

        /// <summary>
        /// Gets a value indicating whether the agent of this volume image is an EC2 instance.
        /// </summary>
        public virtual bool IsEc2Instance
        {
            get { return Metadata.IsEc2Instance; }
        }

        /// <summary>
        /// Gets a value indicating whether this recovery point contains exchange metadata.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has exchange metadata; otherwise, <c>false</c>.
        /// </value>
        public abstract bool HasExchangeMetadata { get; }

        /// <summary>
        /// Gets a value indicating whether this recovery point contains SQL metadata.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has SQL metadata; otherwise, <c>false</c>.
        /// </value>
        public abstract bool HasSqlMetadata { get; }

        /// <summary>
        /// Gets a value indicating whether this recovery point contains oracle metadata.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has oracle metadata; otherwise, <c>false</c>.
        /// </value>
        public abstract bool HasOracleMetadata { get; }

        /// <summary>
        /// Gets components of volume image.
        /// </summary>
        public abstract VolumeImageComponents VolumeImageComponents { get; }

        /// <summary>
        /// Volume metadata for current volume
        /// </summary>
        public Volume VolumeMetadata
        {
            get
            {
                // Null when the metadata lists no volume with this name.
                return Volumes.FirstOrDefault(x => x.Name == VolumeName);
            }
        }

        public string DisplayName
        {
            get
            {
                return SafeFormatter.Format(
                    RecoveryPointsLocalization.Culture,
                    RecoveryPointsLocalization.OfOnAsOfCoreLocalTime,
                    _status,
                    VolumeDisplayName,
                    _agentAssociation.AgentDisplayName,
                    UtcCreatedTimestamp.UtcToLocal().ToString(RecoveryPointsLocalization.Culture),
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName);
            }
        }

        public string NameForLog
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}(id={1})", DisplayName, Id); }
        }

        /// <summary>
        /// Gets the size of individual volume image.
        /// For e.g. in case of a snapshot, it will be total size of the disk file.
        /// In case of delta the size will be only the size of blocks that were changed since previous volume image.
        /// </summary>
        public ulong Size
        {
            get { return VolumeSnapshot.IndividualSize; }
        }

        /// <summary>
        /// Gets a value indicating whether [is compressed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is compressed]; otherwise, <c>false</c>.
        /// </value>
        public bool IsCompressed
        {
            get { return VolumeSnapshot.IsCompressed; }
        }

        /// <summary>
        /// Gets a value indicating whether [is deduplicated].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is deduplicated]; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeduplicated
        {
            get { return VolumeSnapshot.IsDeduplicated; }
        }

        /// <summary>
        /// Gets the id of the encryption key (keeper) which is used to encrypt the volume image. 
        /// </summary>
        public string EncryptionKeyId
        {
            get
            {
                // Empty ids are reported as null, so callers need only a null check.
                return string.IsNullOrEmpty(VolumeSnapshot.EncryptionKeyId)
                    ? null : VolumeSnapshot.EncryptionKeyId;
            }
        }

        /// <inheritdoc />
        public string RecoveryPointId { get; set; }

        /// <inheritdoc />
        public RepositorySummaryInfo RepositoryInfo { get; set; }

        /// <summary>
        /// Gets the previous image.
        /// </summary>
        /// <value>
        /// The previous image.
        /// </value>
        public virtual IVolumeImage PreviousImage
        {
            get { return _previousImage; }
        }

        /// <summary>
        /// Gets the head of snapshot list
        /// </summary>
        public IImplementationDependentVolumeSnapshot VolumeSnapshot
        {
            get { return _implementationDependentVolumeSnapshot; }
        }

        /// <summary>
        /// Gets the volume image data source type.
        /// </summary>
        public DataSourceType DataSourceType
        {
            get { return VolumeName.GetDataSourceType(); }
        }

        /// <summary>
        /// Gets a next image.
        /// </summary>
        /// <value>
        /// The next image.
        /// </value>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "It should be used internally")]
        public List<IVolumeImage> NextImagesList
        {
            // This is the live list, not a copy. DeleteForReal edits parents' lists through it,
            // and enumerating NextImages while it changes throws.
            get { return _nextImages; }
        }

        /// <summary>
        /// Gets next volume images.
        /// </summary>
        public IEnumerable<IVolumeImage> NextImages
        {
            get
            {
                return _nextImages;
            }
        }

        /// <summary>
        /// Gets date and time of the last modification made to the volume image
        /// </summary>
        public DateTime UtcModifiedTimestamp
        {
            get { return VolumeSnapshot.UtcModifiedTimestamp; }
        }

        /// <summary>
        /// Gets roll-up granularity cell
        /// </summary>
        public RollupGranularityCell RollupGranularityCell
        {
            get { return Header.ReplayInfo.RollupGranularityCell; }

            set
            {
                Header.ReplayInfo.RollupGranularityCell = value;
            }
        }

        /// <summary>
        /// Gets the header
        /// </summary>
        public virtual VolumeImageHeader Header
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a state of a volume image components.
        /// </summary>
        public RecoveryPointComponentStates State
        {
            get
            {
                // No components means no flags at all, not even CrashConsistent.
                if (VolumeImageComponents == null)
                {
                    return default(RecoveryPointComponentStates);
                }

                var state = default(RecoveryPointComponentStates);
                if (VolumeImageComponents.SqlServerComponents != null)
                {
                    state |= VolumeImageComponents.SqlServerComponents.CheckState;
                }

                if (VolumeImageComponents.ExchangeComponents != null)
                {
                    state |= VolumeImageComponents.ExchangeComponents.CheckState;
                }

                if (VolumeImageComponents.OracleComponents != null)
                {
                    state |= VolumeImageComponents.OracleComponents.CheckState;
                }

                // Unknown is dropped once any component reports an error, so an error state is not
                // also reported as unknown.
                if (state.HasFlag(RecoveryPointComponentStates.Error) || state.HasFlag(RecoveryPointComponentStates.CriticalError))
                {
                    state &= ~RecoveryPointComponentStates.Unknown;
                }

                // Images without ESX or Hyper-V custom metadata count as consistent.
                if (!IsSnapshotConsistent())
                {
                    state |= RecoveryPointComponentStates.CrashConsistent;
                }

                return state;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocked
        {
            get { return _lockContainer.IsLocked; }
        }

        /// <summary>
        /// Gets the lock purpose flags.
        /// </summary>
        /// <value>
        /// The lock purpose flags combined with bitwise or operator.
        /// </value>
        public VolumeImageLockPurposeFlags LockPurposeFlags
        {
            get { return _lockContainer.LockPurposeFlags; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is read locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is read locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadLocked
        {
            get { return _lockContainer.IsAnyReadLocked; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is write locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is write locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsWriteLocked
        {
            get { return _lockContainer.IsAnyWriteLocked; }
        }

        public AgentAssociation AgentAssociation
        {
            get { return _agentAssociation; }
        }

        public Guid AgentId
        {
            get { return _agentAssociation.AgentId; }
        }

        /// <summary>
        /// Gets the metadata for agent.
        /// </summary>
        /// <value>
        /// The metadata.
        /// </value>
        public AgentMetadata Metadata
        {
            get { return Header.Metadata; }
        }

        public bool IsDeleted
        {
            // Interlocked.Add with 0 is an atomic, fenced read; 1 means Dispose has run.
            get { return Interlocked.Add(ref _disposed, 0) == 1; }
        }

        public bool MountedWritable
        {
            get
            {
                // HasFlag with two flags requires both: locked for virtual disk and for write.
                return _lockContainer.LockPurposeFlags.HasFlag(
                    VolumeImageLockPurposeFlags.LockedForVirtualDisk | VolumeImageLockPurposeFlags.LockedForWrite);
            }
        }

        public virtual VolumesCollection Volumes
        {
            get
            {
                // An agent with no metadata reports an empty collection rather than null.
                return Metadata == null
                    ? new VolumesCollection()
                    : Metadata.Volumes;
            }
        }

        public virtual bool IsLegacy
        {
            get { return Metadata.IsLegacy; }
        }

        public virtual bool IsCluster
        {
            get { return Metadata.IsCluster; }
        }

        public virtual ClusterTypes ClusterType
        {
            get { return Metadata.ClusterType; }
        }

        /// <inheritdoc/>
        public bool IsDeleteRequested
        {
            // Only OnVolumeImageDeleteRequested sets this, and this class never resets it.
            get { return Interlocked.Add(ref _deleteRequested, 0) == 1; }
        }

        /// <summary>
        /// Gets shadow copy type.
        /// </summary>
        public abstract ShadowCopyType ShadowCopyType { get; }

        protected bool MountedReadOnly
        {
            get
            {
                // Requires both flags: locked for read and for virtual disk.
                return _lockContainer.LockPurposeFlags.HasFlag(
                    VolumeImageLockPurposeFlags.LockedForRead | VolumeImageLockPurposeFlags.LockedForVirtualDisk);
            }
        }

        private bool WritableIsPinned
        {
            get { return _writablePinned; }
        }

        public void WaitForWritableDismount()
        {
            _writableUnmounted.Wait();
        }

        /// <summary>
        /// Mark writable (if available) as pinned.
        /// </summary>
        public void PinWritableVersion()
        {
            lock (_pinLock)
            {
                if (!_implementationDependentVolumeSnapshot.HasWritable)
                {
                    return;
                }

                // Pinning twice throws. Pinning when there is no writable version is ignored.
                if (_writablePinned)
                {
                    throw new InvalidOperationException(RecoveryPointsLocalization.CannotPinWritableVersionThatIsAlreadyPinned);
                }

                _writablePinned = true;
            }
        }

        /// <summary>
        /// Unpin writable version (if it exists).
        /// </summary>
        public void UnpinWritableVersion()
        {
            lock (_pinLock)
            {
                if (!_implementationDependentVolumeSnapshot.HasWritable)
                {
                    return;
                }

                // Unpinning a version that is not pinned is allowed.
                _writablePinned = false;
            }
        }

        /// <summary>
        /// Fires events to notify that this volume image and its children must not be available for reading.
        /// Each of them should decide how and when it should be deleted.
        /// Physically deleting image does not mean the <see cref="VolumeImage"/> object
        /// is disposed as its lifetime is managed separately.
        /// </summary>
        public void DeleteFromRecoveryPoint()
        {
            if (Deleted != null)
            {
                Deleted(this);
            }
        }

        /// <summary>
        /// Locks the volume image with the specified lock purpose flags.
        /// </summary>
        /// <param name="lockPurposeFlags">The lock purpose flags combined with bitwise or operator</param>
        public IVolumeImageLock LockImage(VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            return new VolumeImageLock(this, lockPurposeFlags);
        }

        public IVolumeImageLock LockChain(VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            // Locks this image and every ancestor, all or nothing.
            return LockVolumeImages(GetImageChain(), lockPurposeFlags);
        }

        /// <summary>
        /// Calculates volume image hash from the replicated metadata hash,
        /// volume image size and the id of the previous image.
        /// </summary>
        /// <returns>Volume image hash as an integer</returns>
        public int GetVolumeImageHash()
        {
            // Combines the replicated metadata hash m, the size s and the previous image's Id as
            // ((17*23 + m)*23 + s)*23 + id. A base image has no id term, and relinking to another
            // parent changes the result.
            var hashCode = 17;
            hashCode = hashCode * 23 + this.ComputeReplicatedMetadataHash().GetHashCode();
            hashCode = hashCode * 23 + Size.GetHashCode();

            if (PreviousImage != null)
            {
                hashCode = hashCode * 23 + PreviousImage.Id.GetHashCode();
            }

            return hashCode;
        }

        /// <summary>
        /// Increments the raster's ref count
        /// </summary>
        public int AddLock(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags)
        {
            // Checked once without the lock to fail fast, and again under _deletionLock, because
            // DeleteForReal disposes the image and nulls _lockContainer while holding that lock.
            if (IsDeleted)
            {
                _logger.Error("Can't add lock: volume image \"{0}\" was deleted.", DisplayName);
                throw new InvalidOperationException(RecoveryPointsLocalization.CannotIncrementRefCountOnDeletedVolumeImage);
            }

            // ref count for write locks will be incremented, so preventing from marking dirty
            lock (_deletionLock)
            {
                if (IsDeleted)
                {
                    _logger.Error("Can't add lock: volume image \"{0}\" was deleted.", DisplayName);
                    throw new InvalidOperationException(RecoveryPointsLocalization.CannotIncrementRefCountOnDeletedVolumeImage);
                }

                AddO3ELockFlag(ref volumeImageLockPurposeFlags);

                return _lockContainer.Add(volumeImageLockPurposeFlags);
            }
        }

        /// <summary>
        /// For the Amazon S3 and Google Cloud integrity-check storage types, every lock added or
        /// removed through AddLock and RemoveLock carries the O3E flag. Both paths must pass
        /// through here, or removals would not match additions.
        /// </summary>
        private void AddO3ELockFlag(ref VolumeImageLockPurposeFlags volumeImageLockPurposeFlags)
        {
            if (_implementationDependentVolumeSnapshot != null && (_implementationDependentVolumeSnapshot.StorageType == RepositoryType.O3EDrAmazonS3IntegrityCheck || _implementationDependentVolumeSnapshot.StorageType == RepositoryType.O3EDrGoogleCloudIntegrityCheck))
            {
                volumeImageLockPurposeFlags = volumeImageLockPurposeFlags | VolumeImageLockPurposeFlags.O3E;
            }
        }

        /// <summary>
        /// Decrements the raster's ref count
        /// </summary>
        public int RemoveLock(VolumeImageLockPurposeFlags volumeImageLockPurposeFlags)
        {
            lock (_deletionLock)
            {
                // The same O3E flag that AddLock adds for the integrity-check storage types is
                // added here, so the flags removed match the flags added.
                AddO3ELockFlag(ref volumeImageLockPurposeFlags);

                var newLockValue = _lockContainer.Remove(volumeImageLockPurposeFlags);

                var isLockedForReplacingIndex = _lockContainer.IsLockedBy(VolumeImageLockPurposeFlags.LockedForReplacingIndex);
                var numberOfAllLocks = _lockContainer.LocksCount;

                // Counts are taken after the removal above, so zero means the lock just removed
                // was the last one. A deletion that Delete put off happens here, but only when
                // deletion was requested and no index replacement still holds the image.
                if (numberOfAllLocks == 0)
                {
                    if ((IsDeleteRequested || IsDeleted) && !isLockedForReplacingIndex)
                    {
                        // unlocking since index file is going to be replaced
                        if (_indexReplacingAction != null)
                        {
                            // The queued replacement is reported as failed (false) because the
                            // image is going away. The action clears itself and then calls the
                            // caller's callback.
                            _indexReplacingAction(false);
                        }

                        // Deletion runs on a thread-pool task. DeleteForReal takes _deletionLock,
                        // which this thread still holds, so the deletion starts only after
                        // RemoveLock returns. The continuation fires only when the task faults,
                        // and it just logs the exception.
                        Task.Factory.StartNew(() => DeleteForReal(CancellationToken.None))
                            .ContinueWith(t => _logger.WarnException(t.Exception, "Delete of volume image failed"),
                                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion
                                    | TaskContinuationOptions.NotOnCanceled);
                    }
                }
                else if (isLockedForReplacingIndex && numberOfAllLocks == 1)
                {
                    // unlocking since index file is going to be replaced
                    lock (_deletionLock)
                    {
                        if (_indexReplacingAction != null)
                        {
                            _indexReplacingAction(true);
                        }
                    }
                }

                return newLockValue;
            }
        }

        /// <summary>
        /// Notifies actions being done on volume image will cause index replacing.
        /// Other applications trying to delete volume image or remove all its locks
        /// will wait till end of the index replacing.
        /// </summary>
        public void LockForIndexReplacing()
        {
            // Same double check as in AddLock, for the same reason.
            if (IsDeleted)
            {
                _logger.Error("Can't add lock: volume image \"{0}\" was deleted.", DisplayName);
                throw new InvalidOperationException(RecoveryPointsLocalization.CannotIncrementRefCountOnDeletedVolumeImage);
            }

            lock (_deletionLock)
            {
                if (IsDeleted)
                {
                    _logger.Error("Can't add lock: volume image \"{0}\" was deleted.", DisplayName);
                    throw new InvalidOperationException(RecoveryPointsLocalization.CannotIncrementRefCountOnDeletedVolumeImage);
                }

                // first we add additional lock that locks do not fall
                // after that index will be replaced, and then we can remove our fake lock
                _lockContainer.Add(VolumeImageLockPurposeFlags.LockedForReplacingIndex | VolumeImageLockPurposeFlags.LockedForWrite);
            }
        }

        /// <summary>
        /// Remove lock blocking index replacing action
        /// </summary>
        public void UnlockAfterIndexReplacing()
        {
            // Goes through RemoveLock, so its checks for a queued replacement and a deferred
            // deletion run here too.
            RemoveLock(VolumeImageLockPurposeFlags.LockedForReplacingIndex | VolumeImageLockPurposeFlags.LockedForWrite);
        }

        /// <summary>
        /// Updates actual transactional index file
        /// for this volume image if it is not locked by other applications.
        /// After this other applications that tries to delete volume image of remove its
        /// lock will wait till end of the index replacing and then will act
        /// </summary>
        /// <param name="newIndexFileId">New index file id to be used for volume image</param>
        /// <returns><c>true</c> if file has been locked and replaced successfully, <c>false</c> otherwise</returns>
        public bool TryReplaceIndexFile(ulong newIndexFileId)
        {
            lock (_deletionLock)
            {
                var isReplaced = false;
                var isLockedForReplacingIndex = _lockContainer.IsLockedBy(VolumeImageLockPurposeFlags.LockedForReplacingIndex | VolumeImageLockPurposeFlags.LockedForWrite);
                var numberOfAllLocks = _lockContainer.LocksCount;

                // LockForIndexReplacing must have been called first. Without that lock this is a
                // usage error, not a false result.
                if (!isLockedForReplacingIndex)
                {
                    throw new InvalidOperationException("Cannot replace index file since volume image has not been locked properly");
                }

                // The swap happens only when the index-replacing lock is the only lock. Any other
                // holder, such as a mount or a metadata read, makes this return false;
                // EnqueueIndexReplacingWithCallback can then defer the swap to the last
                // RemoveLock.
                if (numberOfAllLocks == 1)
                {
                    // Every mount method also takes _mountLock, so no mount can open the snapshot
                    // while its index file is being switched.
                    lock (_mountLock)
                    {
                        isReplaced = true;
                        _implementationDependentVolumeSnapshot.UpdateIndexFile(newIndexFileId);
                    }
                }

                return isReplaced;
            }
        }

        /// <summary>
        /// Updates actual transactional index file after releasing other locks
        /// for this volume image if it is not locked by other applications.
        /// Prior to that (after <see cref="LockForIndexReplacing"/>)
        /// other applications that tries to delete volume image of remove its
        /// lock will wait till end of the index replacing and then will act
        /// </summary>
        /// <param name="newIndexFileId">New index file id</param>
        /// <param name="callback">Callback that Calls for reporting either index replacing was successful</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        public void EnqueueIndexReplacingWithCallback(ulong newIndexFileId, Action<bool> callback)
        {
            // Only one replacement can be pending. A second call overwrites the first, whose
            // callback is then never run from here. RemoveLock runs the action with true when only
            // the index-replacing lock remains, and with false when the image is being deleted.
            _indexReplacingAction = (succeded) =>
            {
                var result = succeded;
                try
                {
                    if (result)
                    {
                        _implementationDependentVolumeSnapshot.UpdateIndexFile(newIndexFileId);
                    }
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Failed to replace index file for volume image '{0}'", DisplayName);
                    result = false;
                }
                finally
                {
                    // The action is cleared before the callback runs, so it fires at most once. A
                    // callback that queues a new replacement is not wiped out by this line.
                    _indexReplacingAction = null;
                    if (callback != null)
                    {
                        callback(result);
                    }
                }
            };
        }

        /// <summary>
        /// Deletes the raster file
        /// </summary>
        /// <param name="ignoreExceptions">
        /// When <c>true</c>, the method will catch all exceptions thrown by underlying functions.
        /// Note that such behavior is viable only when the image is deleted for any non system-related
        /// reason (e.g. when rollup fails somewhere within the major image).
        /// </param>
        public void Delete(CancellationToken cancellationToken = default(CancellationToken), bool ignoreExceptions = false)
        {
            // A locked image is not deleted here; RemoveLock deletes it later, when locks are
            // released. Nothing is deleted unless deletion was first requested through
            // MarkUncommitted, because DeleteForReal checks that flag.
            if (IsLocked)
            {
                _logger.Debug("Volume image '{0}' is still locked; deferring deletion until all locks are released", DisplayName);
                return;
            }

            if (cancellationToken == default(CancellationToken))
            {
                cancellationToken = CancellationToken.None;
            }

            DeleteForReal(cancellationToken, ignoreExceptions);
        }

        /// <summary>
        /// Reads the volume image header
        /// </summary>
        public virtual VolumeImageHeader ReadHeader()
        {
            lock (_metadataLock)
            {
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead | VolumeImageLockPurposeFlags.LockedForRead))
                {
                    return ReadHeaderInternal();
                }
            }
        }

        /// <summary>
        /// Writes the volume image header
        /// </summary>
        public void WriteHeader(VolumeImageHeader header)
        {
            lock (_metadataLock)
            {
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead | VolumeImageLockPurposeFlags.LockedForRead))
                {
                    _implementationDependentVolumeSnapshot.WriteHeader(header);
                }
            }
        }

        /// <summary>
        /// Updates the volume image header.
        /// </summary>
        /// <param name="headerUpdateAction">Action to update the header.</param>
        /// <remarks>
        /// Always writes the header back. To control whether or not it is written back, use the
        /// overload which accept a delegate that returns a boolean.
        /// </remarks>
        public void UpdateHeader(Action<VolumeImageHeader> headerUpdateAction)
        {
            // This overload always writes the header back.
            UpdateHeader(header =>
            {
                headerUpdateAction(header);
                return true;
            });
        }

        /// <summary>
        /// Updates the volume image header.
        /// </summary>
        /// <param name="headerUpdateAction">
        /// Action to update the header. Should return a boolean indicating whether
        /// the header should be written back or not.
        /// </param>
        public void UpdateHeader(Func<VolumeImageHeader, bool> headerUpdateAction)
        {
            lock (_metadataLock)
            {
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead |
                    VolumeImageLockPurposeFlags.LockedForWrite))
                {
                    // Read, change and write happen under one lock, so concurrent updates in this
                    // process are not lost. The header is written back only when the delegate
                    // returns true.
                    var header = _implementationDependentVolumeSnapshot.ReadHeader();
                    if (headerUpdateAction(header))
                    {
                        _implementationDependentVolumeSnapshot.WriteHeader(header);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the custom metadata
        /// </summary>
        public T ReadCustomMetadata<T>(string name)
        {
            lock (_metadataLock)
            {
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead | VolumeImageLockPurposeFlags.LockedForRead))
                {
                    return _implementationDependentVolumeSnapshot.ReadCustomMetadata<T>(name);
                }
            }
        }

        /// <summary>
        /// Reads the collection of custom metadata
        /// </summary>
        /// <param name="names">Names to search</param>
        /// <returns>Dictionary of custom metadata</returns>
        public CustomMetadataDictionary ReadCustomMetadataCollection(ICollection<string> names)
        {
            lock (_metadataLock)
            {
                var metadataDict = new CustomMetadataDictionary();
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead | VolumeImageLockPurposeFlags.LockedForRead))
                {
                    var snapshot = _implementationDependentVolumeSnapshot;
                    foreach (var name in names)
                    {
                        var metadata = snapshot.ReadCustomMetadata<object>(name);

                        // Names with no stored value are left out of the result.
                        if (metadata != null)
                        {
                            metadataDict.Add(name, metadata);
                        }
                    }
                }

                return metadataDict;
            }
        }

        /// <summary>
        /// Reads the collection of all custom metadata
        /// </summary>
        /// <returns>Dictionary of custom metadata</returns>
        public CustomMetadataDictionary ReadCustomMetadataCollection()
        {
            lock (_metadataLock)
            {
                var metadataDict = new CustomMetadataDictionary();
                using (LockMetadata(VolumeImageLockPurposeFlags.LockedForMetadataRead | VolumeImageLockPurposeFlags.LockedForRead))
                {
                    var snapshot = _implementationDependentVolumeSnapshot;
                    foreach (var name in _implementationDependentVolumeSnapshot.ReadCustomMetadataKeys())
                    {
                        var metadata = snapshot.ReadCustomMetadata<object>(name);

                        if (metadata != null)
                        {
                            metadataDict.Add(name, metadata);
                        }
                    }
                }

                return metadataDict;
            }
        }

        /// <summary>
        /// Gets information about this recovery point
        /// </summary>
        public VolumeImageInfo GetInfo()
        {
            // GetInfo reads the header from storage. GetSummaryInfo below uses the cached Header
            // property and reads no header.
            var header = ReadHeader();
            return new VolumeImageInfo
            {
                DateTimestamp = header.ReplayInfo.UtcTimestamp,
                Header = header,
                Disks = header.Metadata.Disks,
                Id = Id,
                LastModified = UtcModifiedTimestamp,
                State = State,
                VolumeName = header.Name,
                VolumeDisplayName = VolumeDisplayName,
                Size = Size,
                Status = Status,
                EncryptionKeyId = EncryptionKeyId,
                HasExchangeMetadata = HasExchangeMetadata,
                HasSqlServerMetadata = HasSqlMetadata,
                HasOracleMetadata = HasOracleMetadata,
                VolumeImageComponents = header.VolumeImageComponents,
                UsedCapacity = VolumeMetadata.UsedCapacity,
                RawCapacity = VolumeMetadata.RawCapacity,
                FormattedCapacity = VolumeMetadata.FormattedCapacity,
                FileSystem = VolumeMetadata.FileSystem,
                DataSourceType = header.Name.GetDataSourceType(),
                IsOriginallyOrphaned = IsOriginallyOrphaned(),
            };
        }

        public VolumeImageSummaryInfo GetSummaryInfo()
        {
            return new VolumeImageSummaryInfo
            {
                DateTimestamp = UtcCreatedTimestamp,
                Id = Id,
                LastModified = UtcModifiedTimestamp,
                State = State,
                VolumeName = VolumeName,
                VolumeDisplayName = VolumeDisplayName,
                Size = Size,
                EncryptionKeyId = EncryptionKeyId,
                HasExchangeMetadata = HasExchangeMetadata,
                HasSqlServerMetadata = HasSqlMetadata,
                HasOracleMetadata = HasOracleMetadata,
                VolumeImageComponents = VolumeImageComponents,
                ShadowCopyType = ShadowCopyType,
                UsedCapacity = VolumeMetadata.UsedCapacity,
                RawCapacity = VolumeMetadata.RawCapacity,
                Status = Status,
                FileSystem = VolumeMetadata.FileSystem,
                DataSourceType = VolumeName.GetDataSourceType(),
                LogTruncationTargets = Header.ReplayInfo.LogTruncationTargets,
                IsOriginallyOrphaned = IsOriginallyOrphaned(),
            };
        }

        public virtual bool IsAncestor(IVolumeImage olderVolumeImage)
        {
            if (olderVolumeImage == null)
            {
                throw new ArgumentNullException("olderVolumeImage");
            }

            // The walk starts at the previous image, so an image is not its own ancestor. Images
            // are compared by reference.
            var rangeCandidate = PreviousImage;
            while (rangeCandidate != null)
            {
                if (rangeCandidate == olderVolumeImage)
                {
                    return true;
                }

                rangeCandidate = rangeCandidate.PreviousImage;
            }

            return false;
        }

        /// <summary>
        /// Creates a read-only raw mount.
        /// </summary>
        public IVolumeImageReadOnlyRawMount MountReadOnlyRaw()
        {
            lock (_mountLock)
            {
                return MountReadOnlyRawInternal(false);
            }
        }

        public IVolumeImageReadOnlyFullRawMount MountReadOnlyFullRaw()
        {
            lock (_mountLock)
            {
                // The cast holds because MountReadOnlyRawInternal(true) returns a
                // VolumeImageReadOnlyFullRawMount or throws.
                return (IVolumeImageReadOnlyFullRawMount)MountReadOnlyRawInternal(true);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed... somewhere")]
        public IVolumeImageReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null)
        {
            _logger.Debug("Mounting '{0}' read only {1} previous writes", DisplayName, includePreviousWrites ? "with" : "without");

            lock (_mountLock)
            {
                // The whole chain is locked because the read-only view rests on every previous
                // image. On failure the outer catch releases the lock; on success the lock and the
                // snapshot mount are handed to the returned mount.
                var image = LockChain(VolumeImageLockPurposeFlags.LockedForRead | VolumeImageLockPurposeFlags.LockedForVirtualDisk);
                try
                {
                    var snapshot = VolumeSnapshot.MountReadOnly(includePreviousWrites, mountFlags);
                    try
                    {
                        return new VolumeImageReadOnlyMount(this, snapshot, image);
                    }
                    catch
                    {
                        // The inner catch releases the snapshot mount and the outer one then
                        // releases the chain lock, in reverse order of acquisition.
                        snapshot.Dispose();
                        throw;
                    }
                }
                catch
                {
                    image.Dispose();
                    throw;
                }
            }
        }

        public IVolumeImageReadOnlyPartialMount MountReadOnlyPartially(uint startEpoch, uint currentEpoch, MountFlags? mountFlags = null)
        {
            _logger.Debug("Mounting '{0}' read only starting epoch '{1}' end epoch '{2}' without previous writes", DisplayName, startEpoch, EpochNumber);

            lock (_mountLock)
            {
                // Range rules: startEpoch must be below this image's epoch, and currentEpoch must
                // be at least startEpoch. currentEpoch may be above this image's epoch; that image
                // is then searched for among descendants.
                if (startEpoch >= EpochNumber)
                {
                    throw new ArgumentOutOfRangeException("startEpoch", RecoveryPointsLocalization.StartEpochValueShouldBeLessOrEqualToEndEpochValue);
                }

                if (currentEpoch < startEpoch)
                {
                    throw new ArgumentOutOfRangeException("currentEpoch", RecoveryPointsLocalization.CurrentEpochValueShouldBeGreaterThenStartEpochValue);
                }

                // This image and its ancestors, newest first. The start image must be one of them.
                var followingImages = this.GetImageChain();

                var startEpochVolumeImage =
                    followingImages.SingleOrDefault(
                        vi => vi.EpochNumber == startEpoch);

                if (startEpochVolumeImage == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        RecoveryPointsLocalization.Culture,
                        RecoveryPointsLocalization.VolumeImageWithEpochHasNotBeenFound,
                        startEpoch));
                }

                IVolumeImage currentEpochVolumeImage;
                // If currentEpoch is not on this chain, the search starts from the chain's oldest
                // image and walks its descendants, so it can land on a sibling branch.
                if (followingImages.Any(vi => vi.EpochNumber == currentEpoch))
                {
                    currentEpochVolumeImage =
                        followingImages.Single(
                            vi => vi.EpochNumber == currentEpoch);
                }
                else
                {
                    currentEpochVolumeImage =
                        FindImageInChildren(followingImages.OrderBy(x => x.EpochNumber).First(), currentEpoch);
                }

                if (currentEpochVolumeImage == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(
                        RecoveryPointsLocalization.Culture,
                        RecoveryPointsLocalization.VolumeImageWithEpochHasNotBeenFound,
                        currentEpoch));
                }

                // The chain is rebuilt from the current image so the range follows its branch.
                // Example: this image at epoch 10, start 4, current 12 locks epochs 12 down to 4
                // on the chain of 12.
                followingImages = currentEpochVolumeImage.GetImageChain();

                // Descending order also puts the current-epoch image first, and LockVolumeImages
                // makes the first image the owner of the chain lock.
                var volumeImages = followingImages
                    .Where(vi => vi.EpochNumber >= startEpochVolumeImage.EpochNumber && vi.EpochNumber <= currentEpochVolumeImage.EpochNumber).Cast<IVolumeImageInternal>()
                    .OrderByDescending(vi => vi.EpochNumber); // we need to know which image is deeper in the chain because SetParentOnDevice does not work for the base images

                // Only this image's snapshot is mounted; the start and current images just bound
                // the range.
                return MountVolumeImagesRange(startEpochVolumeImage, this, currentEpochVolumeImage, volumeImages, mountFlags);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed... somewhere")]
        public IVolumeImageWritableMount MountWritable(bool pinOnCreate = false, MountFlags? mountFlags = null)
        {
            _logger.Debug("Mounting '{0}' writable", DisplayName);

            // A pinned writable version must not be replaced by a new writable mount.
            if (WritableIsPinned)
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.CannotMountWritableWhenExistingWritableVersionIsPinned);
            }

            // ability to mount the same volume image simultaneously read-only and in many other ways might be introduced here,
            // but for now this is the simplest solution.
            if (MountedWritable)
            {
                throw new NotSupportedException(VirtualDiskDriverLocalization.MultipleConcurrentWritableMountsOfSingleVolumeAreNotSupported);
            }

            lock (_mountLock)
            {
                // This image is locked for write and its ancestors for read. That is the flag pair
                // MountedWritable tests on the next call.
                var image = LockChainForWritableMount();
                IImplementationDependentWritableMount writableSnapshot = null;
                try
                {
                    // Reset before mounting, so WaitForWritableDismount blocks from here until
                    // dismount. Every failure path below sets the event again, so waiters are not
                    // left blocked.
                    _writableUnmounted.Reset();
                    try
                    {
                        // The previous writable version is discarded: its id and capacity are
                        // zeroed and the header is saved as the "header" custom metadata before
                        // the new writable is mounted. Disabled repositories skip this.
                        if (RepositoryInfo.RepositoryType != RepositoryType.Disabled &&
                            VolumeSnapshot.HasWritable)
                        {
                            Header.ReplayInfo.WritableVersionId = 0;
                            Header.ReplayInfo.WritableCapacity = 0;
                            VolumeSnapshot.WriteCustomMetadata(@"header", Header);
                        }


                        writableSnapshot = VolumeSnapshot.MountWritable(mountFlags);
                        // The snapshot's writable record is refreshed from the in-memory header
                        // after mounting.
                        VolumeSnapshot.UpdateWritable(Header);
                        var writableMount = new VolumeImageWritableMount(this, writableSnapshot, image);
                        // From here the wrapper owns the snapshot mount and disposes it.
                        writableSnapshot = null;

                        try
                        {
                            // The handler is attached before returning, so any later dismount sets
                            // the event.
                            writableMount.Dismounted += (sender, args) => _writableUnmounted.Set();

                            // Pinning comes after the mount succeeds. If it throws, the catch
                            // blocks dispose the mount, set the event and release the chain lock.
                            if (pinOnCreate)
                            {
                                PinWritableVersion();
                            }

                            return writableMount;
                        }
                        catch
                        {
                            writableMount.Dispose();
                            throw;
                        }
                    }
                    catch
                    {
                        _writableUnmounted.Set();
                        throw;
                    }
                }
                catch
                {
                    if (writableSnapshot != null)
                    {
                        writableSnapshot.Dispose();
                    }

                    image.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets blocks changed in this snapshot since the given one.
        /// </summary>
        /// <param name="olderVolumeImage">older restore point.</param>
        /// <param name="includePreviousWrites">Whether or not previous writes to volume shall be taken into account.
        /// If <c>false</c> to be used, foreign child snapshots, i.e. those whose parent is not the base passed,
        /// will be excluded from the result. Effectively, only the snapshots starting with the given one will be scanned.</param>
        public virtual IBitmap GetChangedBlocksSince(IVolumeImage olderVolumeImage, bool includePreviousWrites)
        {
            // Accepts a strict ancestor, or this image itself only when previous writes are
            // included.
            if (!IsAncestor(olderVolumeImage) && (olderVolumeImage != this || !includePreviousWrites))
            {
                throw new ArgumentException(RecoveryPointsLocalization.TheSpecifiedOlderVolumeImageIsNoAnAncestorOfThisVolumeImage, "olderVolumeImage");
            }

            var olderSnapshot = ((IVolumeImageInternal)olderVolumeImage).VolumeSnapshot;

            return VolumeSnapshot.GetChangedBlocksSince(olderSnapshot, includePreviousWrites);
        }

        /// <summary>
        /// Resolves related volume images.
        /// </summary>
        /// <param name="volumeImages">
        /// The volume images.
        /// </param>
        public void ResolveRelatives(IEnumerable<IVolumeImage> volumeImages)
        {
            // An image with previous epoch 0 keeps no parent link here. A base image with a
            // non-zero previous epoch only gets a warning.
            if (PreviousEpochNumber != 0)
            {
                if (IsBaseImage)
                { // Volume image previous image epoch number has to be 0 for base volume images according to 3804 build
                    _logger.Warn("Image '{0}' is a base image, but it has a non-zero previous image number", DisplayName);
                }
                else
                {
                    // there can be many parents by epoch due to clusters
                    // Cluster host ID is also important

                    IEnumerable<IVolumeImageInternal> previousImages =
                        volumeImages.Cast<IVolumeImageInternal>()
                            .Where(
                                image =>
                                    image.EpochNumber == PreviousEpochNumber && image.DriverVolumeId == DriverVolumeId &&
                                    image.AgentId == AgentId && image.RepositoryId == RepositoryId);

                    IVolumeImage previousImage = null;
                    // previousImages is a deferred query and is re-run by each call below. With
                    // several candidates, the one with the same host name is picked. None orphans
                    // this image; more than one with that host name makes SingleOrDefault throw.
                    if (previousImages.Count() > 1)
                    {
                        _logger.Warn(
                            "Count of previous images more than one. Index number: {0}. Agents: {1}",
                            PreviousEpochNumber,
                            string.Join(",", previousImages.Select(image => image.HostName).ToArray()));

                        // let's take a risk and make this volume image a member of the chain
                        // in current rules chain is a list because agent can't have more than one parent
                        previousImage =
                            previousImages.Where(
                                image => image.HostName == HostName)
                                .SingleOrDefault();
                    }
                    else
                    {
                        previousImage = previousImages.SingleOrDefault();
                    }

                    SetPreviousImage(previousImage);

                    // If this snapshot was an orphan, find its parent and re-attach it
                    if (_previousImage != null)
                    {
                        var previousImageInternal = (IVolumeImageInternal)PreviousImage;
                        var previousImageSnapshot = previousImageInternal.VolumeSnapshot;
                        VolumeSnapshot.SetParent(previousImageSnapshot, true);
                    }
                    else
                    {
                        // Clearing the snapshot's parent keeps the snapshot chain matching the
                        // missing image link.
                        VolumeSnapshot.SetParent(null, false);
                    }
                }
            }

            // Children are matched by epoch, volume, agent and repository but not host name, so in
            // a cluster every matching image is linked as a child.
            IEnumerable<IVolumeImageInternal> nextImages =
                volumeImages.Cast<IVolumeImageInternal>().Where(
                    image =>
                        image.DriverVolumeId == DriverVolumeId && image.PreviousEpochNumber == EpochNumber
                        && image.AgentId == AgentId && image.RepositoryId == RepositoryId);

            if (nextImages.Any())
            {
                // The child list is replaced, not merged. When no child matches, the existing list
                // is kept.
                _nextImages = new List<IVolumeImage>(nextImages);

                foreach (var nextImage in nextImages)
                {
                    var image = nextImage;
                    var nextImageSnapshot = image.VolumeSnapshot;
                    // This check keeps repeated resolution from adding the same child snapshot
                    // twice. The child's image link is set even when its snapshot link already
                    // existed.
                    if (!VolumeSnapshot.ChildSnapshots.Contains(nextImageSnapshot))
                    {
                        VolumeSnapshot.AddChildSnapshot(nextImageSnapshot);
                        nextImageSnapshot.SetParent(VolumeSnapshot, true);
                    }

                    image.SetPreviousImage(this);
                }
            }
        }

        /// <summary>
        /// Updates raw volume snapshot.
        /// </summary>
        /// <param name="newVolumeSnapshot"> New volume snapshot.</param>
        public void UpdateVolumeSnapshot(IImplementationDependentVolumeSnapshot newVolumeSnapshot)
        {
            if (PreviousEpochNumber != 0)
            {
                if (IsBaseImage)
                { // Volume image previous image epoch number has to be 0 for base volume images according to 3804 build
                    _logger.Warn("Image '{0}' is a base image, but it has a non-zero previous image number", DisplayName);
                }
                else
                {
                    // The new snapshot is linked to the parent's snapshot before the swap. A base
                    // image, or one with no parent, gets no link.
                    if (_previousImage != null)
                    {
                        var previousImageInternal = (IVolumeImageInternal)PreviousImage;
                        var previousImageSnapshot = previousImageInternal.VolumeSnapshot;
                        newVolumeSnapshot.SetParent(previousImageSnapshot, true);
                    }
                }
            }

            // The old snapshot is deleted with ignoreExceptions set, before the field is switched.
            VolumeSnapshot.Delete(CancellationToken.None, true);
            _implementationDependentVolumeSnapshot = newVolumeSnapshot;
        }

        /// <summary>
        /// Loads related volume images from managed snapshots.
        /// </summary>
        /// <param name="volumesDictionary">
        /// The volume images.
        /// </param>
        /// <param name="childVolumesDictionary">checked.</param>
        public void LoadRelatives(
            Dictionary<ulong, IVolumeImageInternal> volumesDictionary,
            Dictionary<ulong, List<IVolumeImageInternal>> childVolumesDictionary)
        {
            if (PreviousEpochNumber != 0)
            {
                if (IsBaseImage)
                { // Volume image previous image epoch number has to be 0 for base volume images according to 3804 build
                    _logger.Warn("Image '{0}' is a base image, but it has a non-zero previous image number", DisplayName);
                }
                else
                {
                    IVolumeImageInternal previousImage = null;
                    // The parent is looked up by the snapshot's parent number and kept only if it
                    // belongs to the same agent. Anything else orphans this image.
                    if (VolumeSnapshot.ParentSnapshot != null)
                    {
                        volumesDictionary.TryGetValue(VolumeSnapshot.ParentNumber, out previousImage);
                    }

                    if (previousImage != null && previousImage.AgentId == AgentId)
                    {
                        SetPreviousImage(previousImage);
                    }
                    else
                    {
                        SetPreviousImage(null);
                    }
                }
            }

            List<IVolumeImageInternal> nextImages;
            // A missing key leaves nextImages null. It becomes an empty list and the current child
            // list is kept.
            childVolumesDictionary.TryGetValue(VolumeSnapshot.Number, out nextImages);

            if (nextImages == null)
            {
                nextImages = new List<IVolumeImageInternal>();
            }

            if (nextImages.Any())
            {
                // Every child under this snapshot number is listed, but only children of the same
                // agent get this image as their previous image.
                _nextImages = new List<IVolumeImage>(nextImages);
                foreach (var nextImage in nextImages)
                {
                    if (nextImage.AgentId == AgentId)
                    {
                        nextImage.SetPreviousImage(this);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the image chain.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IVolumeImage> GetImageChain()
        {
            // Newest first: this image, then each previous image down to the base. Callers rely on
            // First() being this image. The result is a new list, so later relinking does not
            // change it.
            var chain = new List<IVolumeImage>();
            for (var item = this as IVolumeImage; item != null; item = item.PreviousImage)
            {
                chain.Add(item);
            }

            return chain;
        }

        /// <summary>
        /// Sets the previous image
        /// </summary>
        /// <param name="previousVolumeImage">previous image.
        /// null if there is no previous image and this is base image</param>
        public void SetPreviousImage(IVolumeImage previousVolumeImage)
        {
            // A self link would make GetImageChain and IsAncestor loop forever, so it is treated
            // as a missing parent.
            if (previousVolumeImage == this)
            {
                _logger.Fatal("Previous volume image of '{0}' is assigned to itself. Setting up previous volume image to null.", DisplayName);
                previousVolumeImage = null;
            }

            if (previousVolumeImage != null)
            {
                // Orphan status carries down the chain: a non-base child of a non-base orphan is
                // an orphan too. A base previous image never orphans its child.
                var isPreviousImageIsOrphanNonBase = !previousVolumeImage.IsBaseImage
                    && previousVolumeImage.IsOrphaned
                    && !IsBaseImage;
                if (!isPreviousImageIsOrphanNonBase
                    && _status.HasFlag(VolumeImageStatus.ParentNotFound))
                {
                    _logger.Warn(
                        "Image '{0}' has a previous image number {1} which was found; this image is now un orphaned",
                        DisplayName,
                        PreviousEpochNumber);

                    _status &= ~VolumeImageStatus.ParentNotFound;
                }
                else if (isPreviousImageIsOrphanNonBase)
                {
                    _logger.Warn(
                        "Previous volume image (epoch number '{0}') is incremental and orphaned;" +
                            " this incremental image is now orphaned too",
                        PreviousEpochNumber);

                    _status |= VolumeImageStatus.ParentNotFound;
                }
            }
            else
            {
                // IsOrphaned includes the snapshot's own flag, so an image already reported as
                // orphaned is left as it is.
                if (!IsOrphaned)
                {
                    _logger.Warn(
                        "Image '{0}' has a previous image number {1} which was not found; this image is now orphaned",
                        DisplayName,
                        PreviousEpochNumber);

                    _status |= VolumeImageStatus.ParentNotFound;
                }
            }

            _previousImage = previousVolumeImage;

            // The previous image lists this image among its next images, once (the list compares with Equals).
            if (previousVolumeImage != null && !((IVolumeImageInternal)previousVolumeImage).NextImagesList.Contains(this))
            {
                ((IVolumeImageInternal)previousVolumeImage).NextImagesList.Add(this);
            }
        }

        /// <summary>
        /// Resets image previous image (status update also).
        /// </summary>
        public void ResetPreviousImage()
        {
            _logger.Info("Resetting previous image for this image to empty");
            // The assignment replaces every status flag, including ParentNotFound, with BaseImage
            // alone.
            _status = VolumeImageStatus.BaseImage;
            _previousImage = null;
        }

        /// <summary>
        /// Replaces child images
        /// </summary>
        /// <param name="newNextVolumeImages">Collection of child images. Can be empty to reset all.</param>
        /// <remarks>
        /// Ensures consistency of image chain structure by walking down the newly introduced
        /// chains to find backreferences to this image as a parent. Upon such backreference
        /// also removes the child image from its own downstreams in order to avoid duplication.
        /// </remarks>
        public void ReplaceNextImages(IEnumerable<IVolumeImage> newNextVolumeImages)
        {
            // newNextVolumeImages is enumerated several times, so it should be a materialized
            // collection. An empty collection removes nothing.
            var toRemove = new List<IVolumeImage>();
            foreach (var newNextVolumeImage in newNextVolumeImages)
            {
                // An existing child is replaced when the new image is found in its subtree.
                // Example: with child A and A→B, passing B removes A and adds B.
                var toReplace = GetCorrectNextImageToReplace(newNextVolumeImage);

                if (toReplace != null && !toRemove.Contains(toReplace))
                {
                    toRemove.Add(toReplace);
                }
            }

            // A new image that is already a child matches itself, so it is removed and re-added
            // and appears only once.
            _nextImages.RemoveAll(toRemove.Contains);
            _nextImages.AddRange(newNextVolumeImages.Where(newNextVolumeImage => !_nextImages.Contains(newNextVolumeImage)));

            foreach (var nextVolumeImageToRemove in toRemove.Cast<IVolumeImageInternal>())
            {
                VolumeSnapshot.DeleteChildSnapshot(nextVolumeImageToRemove.VolumeSnapshot);
            }

            foreach (var nextVolumeImageToAdd in newNextVolumeImages.Cast<IVolumeImageInternal>())
            {
                // Child snapshots are compared by Number so the same one is not added twice.
                if (!VolumeSnapshot.ChildSnapshots.Select(x => x.Number).Contains(nextVolumeImageToAdd.VolumeSnapshot.Number))
                {
                    VolumeSnapshot.AddChildSnapshot(nextVolumeImageToAdd.VolumeSnapshot);
                }
            }
        }

        /// <summary>
        /// Mark recovery point committed
        /// </summary>
        public void MarkCommitted()
        {
            VolumeSnapshot.MarkCommitted();
        }

        /// <summary>
        /// Mark recovery point uncommitted
        /// </summary>
        public void MarkUncommitted()
        {
            // The delete request comes first. It sets the flag DeleteForReal needs and fires
            // Deleted before the snapshot is marked and MarkedUncommited fires.
            OnVolumeImageDeleteRequested();

            VolumeSnapshot.MarkUncommitted();

            if (MarkedUncommited != null)
            {
                MarkedUncommited(this);
            }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return Equals(obj as VolumeImageInternal);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return _hashCode.Value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // CompareExchange lets only the first call run the cleanup. The stored 1 is what
            // IsDeleted reports, so disposing and deleting share one flag.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                // No matter we're totally disposed or not since item
                // is unmounted from vM or not
                // We need to ask repository monitor
                // to stop monitoring this item
                _repositoryStatusMonitor.StopMonitoringUnmountedEvent();

                // After this, IsLocked, the lock flags and the mount checks that read
                // _lockContainer can no longer be used. That is why lock additions check IsDeleted
                // first.
                if (_lockContainer != null)
                {
                    _lockContainer.Dispose();
                    _lockContainer = null;
                }

                if (_writableUnmounted != null)
                {
                    _writableUnmounted.Dispose();
                    _writableUnmounted = null;
                }
            }
        }

        protected virtual VolumeImageHeader ReadHeaderInternal()
        {
            return _implementationDependentVolumeSnapshot.ReadHeader();
        }

        /// <inheritdoc />
        protected bool Equals(VolumeImageInternal other)
        {
            // Identity is volume, agent and epoch; repository and timestamp are not compared.
            return other != null
                   && DriverVolumeId == other.DriverVolumeId
                   && _agentAssociation.AgentId == other._agentAssociation.AgentId
                   && EpochNumber == other.EpochNumber;
        }

        private IVolumeImageLock LockMetadata(VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            return new VolumeImageLock(this, lockPurposeFlags);
        }

        private int GetHashCodeInternal()
        {
            // Computed once through _hashCode, so a later change in Size does not change it. The
            // ulong sum is cast to int, which keeps the low 32 bits: Size 0x100000005 plus epoch 3
            // gives 0x100000008, which casts to 8.
            var hashCode = DriverVolumeId.GetHashCode() + _agentAssociation.AgentId.GetHashCode();
            var sizeAndEpoch = Size + EpochNumber;
            return hashCode ^ (int)sizeAndEpoch;
        }

        private void OnVolumeImageDeleteRequested()
        {
            if (IsDeleteRequested || IsDeleted)
            {
                return;
            }

            lock (_deletionLock)
            {
                if (IsDeleteRequested || IsDeleted)
                {
                    return;
                }

                // CompareExchange makes monitoring start and Deleted fire only once. Handlers run
                // while _deletionLock is held.
                if (Interlocked.CompareExchange(ref _deleteRequested, 1, 0) == 0)
                {
                    _repositoryStatusMonitor.StartMonitoringUnmountedEvent();
                    DeleteFromRecoveryPoint();
                }
            }
        }

        private void DeleteForReal(CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            // Runs only after a delete request, and only once: the Dispose call at the end sets
            // _disposed, which IsDeleted reads. The check is repeated under _deletionLock because
            // the background task from RemoveLock and a direct Delete can both reach this point.
            if (!IsDeleteRequested || IsDeleted)
            {
                return;
            }

            lock (_deletionLock)
            {
                if (!IsDeleteRequested || IsDeleted)
                {
                    return;
                }

                _logger.Trace("Deleting volume image '{0}' permanently", DisplayName);
                VolumeSnapshot.Delete(cancellationToken, ignoreExceptions);

                // Unlinks this image from its parent's live child list. List.Remove compares with
                // the Equals override (volume, agent, epoch).
                if (PreviousImage != null)
                {
                    ((IVolumeImageInternal)PreviousImage).NextImagesList.Remove(this);
                }

                // Disposing marks the image deleted, so later AddLock and LockForIndexReplacing
                // calls throw.
                Dispose();
            }
        }

        private IVolumeImage GetCorrectNextImageToReplace(IVolumeImage newNextVolumeImage)
        {
            foreach (var nextImage in _nextImages)
            {
                if (CheckIfNewNextImageIsInChain(nextImage, newNextVolumeImage))
                {
                    return nextImage;
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is used in other class")]
        private static IVolumeImageReadOnlyPartialMount MountVolumeImagesRange(IVolumeImage startRangeEpochVolumeImage,
            IVolumeImage endRangeEpochVolumeImage,
            IVolumeImage currentEpochVolumeImage,
            IEnumerable<IVolumeImageInternal> volumeImages,
            MountFlags? mountFlags = null)
        {
            var locks = LockVolumeImages(volumeImages, VolumeImageLockPurposeFlags.LockedForRead | VolumeImageLockPurposeFlags.LockedForVirtualDisk);
            IImplementationDependentReadOnlyMount snapshot = null;
            try
            {
                var volumeImageInternal = (IVolumeImageInternal)endRangeEpochVolumeImage;
                snapshot = volumeImageInternal.VolumeSnapshot.MountReadOnly(false, mountFlags);
                var mount = new VolumeImageReadOnlyPartialMount(startRangeEpochVolumeImage, endRangeEpochVolumeImage, currentEpochVolumeImage,
                        snapshot, locks);
                return mount;
            }
            catch
            {
                if (snapshot != null)
                {
                    snapshot.Dispose();
                }

                locks.Dispose();
                throw;
            }
        }

        private static IVolumeImageLock LockVolumeImages(IEnumerable<IVolumeImage> volumeImages,
            VolumeImageLockPurposeFlags lockPurposeFlags)
        {
            var locks = new List<IVolumeImageLock>();

            try
            {
                foreach (var volumeImage in volumeImages)
                {
                    locks.Add(volumeImage.LockImage(lockPurposeFlags));
                }

                // All or nothing: if any image refuses its lock, for example because it was
                // deleted, the locks already taken are released before rethrowing. The first image
                // owns the chain lock, so callers pass the newest image first.
                return new VolumeImageChainLock((IVolumeImageInternal)volumeImages.First(), locks);
            }
            catch
            {
                foreach (var volumeImageLock in locks)
                {
                    volumeImageLock.Dispose();
                }

                throw;
            }
        }

        private static IVolumeImageLock LockVolumeImagesForWritableMount(IEnumerable<IVolumeImage> volumeImages)
        {
            var locks = new List<IVolumeImageLock>();

            try
            {
                // Only the first image, which is this image when called through GetImageChain, is
                // locked for write; all older images get read locks.
                var current = (IVolumeImageInternal)volumeImages.First();

                foreach (var volumeImage in volumeImages)
                {
                    if (volumeImage == current)
                    {
                        locks.Add(volumeImage.LockImage(VolumeImageLockPurposeFlags.LockedForVirtualDisk | VolumeImageLockPurposeFlags.LockedForWrite));
                    }
                    else
                    {
                        locks.Add(volumeImage.LockImage(VolumeImageLockPurposeFlags.LockedForVirtualDisk | VolumeImageLockPurposeFlags.LockedForRead));
                    }
                }

                return new VolumeImageChainLock(current, locks);
            }
            catch
            {
                foreach (var volumeImageLock in locks)
                {
                    volumeImageLock.Dispose();
                }

                throw;
            }
        }

        private IVolumeImageLock LockChainForWritableMount()
        {
            return LockVolumeImagesForWritableMount(GetImageChain());
        }

        /// <summary>
        /// Find out if new next image should be placed to replace stale image.
        /// </summary>
        private static bool CheckIfNewNextImageIsInChain(IVolumeImage volumeImage, IVolumeImage newNextVolumeImage)
        {
            // Depth-first walk of the subtree, matching by Id. Children created after the new
            // image are not descended into.
            var stack = new Stack<IVolumeImage>();
            stack.Push(volumeImage);

            while (stack.Any())
            {
                var nextItem = stack.Pop();
                if (nextItem.Id == newNextVolumeImage.Id)
                {
                    return true;
                }

                if (nextItem.NextImages != null)
                {
                    foreach (var nextNextImage in nextItem.NextImages)
                    {
                        if (nextNextImage.UtcCreatedTimestamp <= newNextVolumeImage.UtcCreatedTimestamp)
                        {
                            stack.Push(nextNextImage);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mounts volume image.
        /// </summary>
        private IVolumeImageReadOnlyRawMount MountReadOnlyRawInternal(bool fullChain)
        {
            _logger.Debug("Mounting '{0}' read only for raw access", DisplayName);

            var image = LockImage(VolumeImageLockPurposeFlags.LockedForRead | VolumeImageLockPurposeFlags.LockedForVirtualDisk);
            try
            {
                IImplementationDependentReadOnlyRawMount snapshot;
                if(fullChain)
                {
                    snapshot = VolumeSnapshot.MountReadOnlyFullRaw();
                }
                else
                {
                    snapshot = VolumeSnapshot.MountReadOnlyRaw();
                }

                try
                {
                    if (fullChain)
                    {
                        return new VolumeImageReadOnlyFullRawMount(this, (IImplementationDependentReadOnlyFullRawMount)snapshot, image);
                    }
                    else
                    {
                        // The two O3E mount types get their own extended wrappers, with DR tested
                        // first; any other mount gets the plain wrapper.
                        var snapshotDr = snapshot as ImplementationDependent.O3E.DR.IO3EBasedReadOnlyRawMount;
                        var snaspshotPhantom = snapshot as ImplementationDependent.O3E.Phantom.IO3EBasedReadOnlyRawMount;

                        if (snapshotDr != null)
                        {
                            return new ImplementationDependent.O3E.DR.VolumeImageReadOnlyRawMountO3EExtended(this, snapshotDr, image);
                        }

                        if (snaspshotPhantom != null)
                        {
                            return new ImplementationDependent.O3E.Phantom.VolumeImageReadOnlyRawMountO3EExtended(this, snaspshotPhantom, image);
                        }

                        return new VolumeImageReadOnlyRawMount(this, snapshot, image);
                    }
                }
                catch
                {
                    snapshot.Dispose();
                    throw;
                }
            }
            catch
            {
                image.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Checks whether this volume image intermediate image is consistent, if used custom metadata is present.
        /// </summary>
        private bool IsSnapshotConsistent()
        {
            var esxMetadata = Metadata as AgentMetadataEsxVirtualMachine;

            if (esxMetadata != null)
            {
                // Only a successful, non-null read is cached. A failed read is logged at trace
                // level and retried on the next call, and until then the image counts as
                // consistent.
                if (_isCustomMetadataObtained)
                {
                    return _isSnapshotConsistent;
                }
                EsxVolumeSnapshotMetadata customMetadata;

                if (VolumeSnapshot != null && 
                    TryReadCustomMetadata("EsxVolumeSnapshotMetadata", out customMetadata))
                {
                    if (customMetadata != null)
                    {
                        _isCustomMetadataObtained = true;
                        _isSnapshotConsistent = customMetadata.IsSnapshotConsistent;
                        return _isSnapshotConsistent;
                    }
                }
            }

            var hyperVMetadata = Metadata as AgentMetadataHyperVVirtualMachine;
            if (hyperVMetadata != null)
            {
                if (_isCustomMetadataObtained)
                {
                    return _isSnapshotConsistent;
                }

                HyperVVolumeSnapshotMetadata customMetadata;

                if (VolumeSnapshot != null &&
                    TryReadCustomMetadata("HyperVVolumeSnapshotMetadata", out customMetadata))
                {
                    if (customMetadata != null)
                    {
                        _isCustomMetadataObtained = true;
                        _isSnapshotConsistent = customMetadata.IsSnapshotConsistent;
                        return _isSnapshotConsistent;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This image is using for identify if it is orphan from the very beginning
        /// </summary>
        /// <returns></returns>
        private bool IsOriginallyOrphaned()
        {
            // Based on the link, not on the ParentNotFound flag.
            return (_previousImage == null && !IsBaseImage);
        }

        private IVolumeImage FindImageInChildren(IVolumeImage parent, uint targetEpoch)
        {
            var image = parent;
            if (image.EpochNumber == targetEpoch)
            {
                return image;
            }

            // Runs of single children are walked in a loop. At a branch, each child is searched
            // recursively and the first match in list order wins; null means no descendant has
            // that epoch.
            while (image.NextImages.Count() == 1)
            {
                if (image.NextImages.First().EpochNumber == targetEpoch)
                {
                    return image.NextImages.First();
                }

                image = image.NextImages.First();
            }

            if (!image.NextImages.Any())
            {
                return null;
            }

            return
                image.NextImages.Select(volumeImage => FindImageInChildren(volumeImage, targetEpoch))
                    .FirstOrDefault(suspectedTarget => suspectedTarget != null);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I catch what I want!")]
        private bool TryReadCustomMetadata<T>(string name, out T container)
        {
            // Any exception counts as a failed read. A read that returns null still reports true,
            // so callers also test the value.
            try
            {
                container = VolumeSnapshot.ReadCustomMetadata<T>(name);
                return true;
            }
            catch (Exception e)
            {
                _logger.TraceException(e, "Failed to read custom metadata.");
                container = default(T);
                return false;
            }
        }
    }
}
