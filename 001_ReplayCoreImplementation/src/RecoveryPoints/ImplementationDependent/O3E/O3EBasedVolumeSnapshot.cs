/*
 * Wraps an O3E volume snapshot as an implementation-dependent volume snapshot, forwarding
 * metadata, header, mount, builder, commit and delete calls to the underlying snapshot. Parent and
 * child wrappers are built lazily from the underlying previous and next snapshots on first access
 * and then cached. SetParent, AddChildSnapshot and DeleteChildSnapshot update both the underlying
 * links and that cache. Once PromoteToSurvivedAfterRollup sets its flag, Delete and
 * MarkUncommitted only log. Members that take another snapshot cast a non-null argument to
 * O3EBasedVolumeSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.VolumeSnapshot;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.O3E;

using Replay.Logging;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    internal sealed class O3EBasedVolumeSnapshot : IO3EBasedVolumeSnapshot
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Resolved from the IoC container by every constructor call, including the wrappers made
        /// lazily for parents and children. Only CreateIncremental uses it.
        /// </summary>
        private readonly IO3EVolumeSnapshotBuilderFactory _volumeSnapshotBuilderFactory;

        private IO3EVolumeSnapshotInternal _volumeSnapshot;
        private O3EBasedVolumeSnapshot _parentSnapshot;
        /// <summary>
        /// Set by PromoteToSurvivedAfterRollup; no member clears it. Delete and MarkUncommitted
        /// check it.
        /// </summary>
        private bool _survivedAfterRollup;
        /// <summary>
        /// Cache for Number, where 0 means not yet read.
        /// </summary>
        private ulong _specificationNumber;
        /// <summary>
        /// Lazy-load flags for ParentSnapshot and ChildSnapshots, so each load runs at most once
        /// per instance.
        /// </summary>
        private bool _parentInitialized;
        private bool _childrenInitilized;
        /// <summary>
        /// Cached child wrappers; Dispose sets this to null.
        /// </summary>
        private ConcurrentList<O3EBasedVolumeSnapshot> _childSnapshots = new ConcurrentList<O3EBasedVolumeSnapshot>();

        /// <summary>
        /// The argument must implement IO3EVolumeSnapshotInternal, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public O3EBasedVolumeSnapshot(IO3EVolumeSnapshot volumeSnapshot)
        {
            _volumeSnapshot = (IO3EVolumeSnapshotInternal)volumeSnapshot;
            _volumeSnapshotBuilderFactory = Common.Ioc.Container.Current.Resolve<IO3EVolumeSnapshotBuilderFactory>();
        }

        /// <summary>
        /// Reads the specification number once and caches it. A snapshot whose number is 0 is
        /// re-read on every access, because 0 is also the empty-cache value.
        /// </summary>
        public ulong Number => _specificationNumber == 0 ? _specificationNumber = _volumeSnapshot.Specification.Number : _specificationNumber;
        public Guid RepositoryId => _volumeSnapshot.VolumeSnapshotRegistry.RepositoryId.RepositoryId;
        public ulong IndividualSize => _volumeSnapshot.Specification.Size;
        public ulong IndividualSizePlusIndividualWritableSize => _volumeSnapshot.Specification.Size + _volumeSnapshot.Specification.WritableSize;
        public ulong TotalSize => _volumeSnapshot.TotalSnapshotSize;
        public ulong Capacity => _volumeSnapshot.Specification.Capacity;
        /// <summary>
        /// Both are constant true for this storage type.
        /// </summary>
        public bool IsCompressed => true;
        public bool IsDeduplicated => true;
        public string EncryptionKeyId => _volumeSnapshot.Specification.EncryptionKeyId;
        public DateTime UtcModifiedTimestamp => _volumeSnapshot.Specification.Modified.UtcDateTime;
        public ImplementationDependentVolumeSnapshotStatus Status => ToImplementationDependentStatus(_volumeSnapshot.Status);

        /// <summary>
        /// PreviousSnapshotMissing takes priority. A status with both flags maps to HasPrevious |
        /// ParentNotFound, one with only DependsOnPreviousSnapshot maps to HasPrevious, and any
        /// other status maps to NoPrevious.
        /// </summary>
        private static ImplementationDependentVolumeSnapshotStatus ToImplementationDependentStatus(O3EVolumeSnapshotStatus status)
        {
            if (status.HasFlag(O3EVolumeSnapshotStatus.PreviousSnapshotMissing))
            {
                return ImplementationDependentVolumeSnapshotStatus.HasPrevious | ImplementationDependentVolumeSnapshotStatus.ParentNotFound;
            }
            return status.HasFlag(O3EVolumeSnapshotStatus.DependsOnPreviousSnapshot) ? ImplementationDependentVolumeSnapshotStatus.HasPrevious : ImplementationDependentVolumeSnapshotStatus.NoPrevious;
        }
        /// <summary>
        /// The first read wraps each next snapshot whose number is not already cached. After that,
        /// changes to the underlying next snapshots show up only through AddChildSnapshot and
        /// DeleteChildSnapshot.
        /// </summary>
        public IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots { get { InitializeChildSnapshotsIfNeeded(); return _childSnapshots; } }
        /// <summary>
        /// The first read replaces the cached parent with a new wrapper around the underlying
        /// previous snapshot, if there is one; later reads return the cache.
        /// </summary>
        public IImplementationDependentVolumeSnapshot ParentSnapshot { get { InitializeParentSnapshotIfNeeded(); return _parentSnapshot; } }
        public ulong ParentNumber => _volumeSnapshot.Specification.PreviousSnapshotNumber;
        public bool HasWritable => _volumeSnapshot.HasWritable;
        public IO3EVolumeSnapshotInternal O3ESnapshot => _volumeSnapshot;
        public RepositoryType StorageType => RepositoryType.O3E;

        /// <summary>
        /// The casts require the underlying snapshot to implement the custom metadata reader and
        /// writer interfaces.
        /// </summary>
        public T ReadCustomMetadata<T>(string name) => ((ICustomMetadataReader)_volumeSnapshot).ReadCustomMetadata<T>(name);
        public void WriteCustomMetadata<T>(string name, T value) => ((ICustomMetadataWriter)_volumeSnapshot).WriteCustomMetadata(name, value);
        public System.Collections.Generic.IEnumerable<string> ReadCustomMetadataKeys() => _volumeSnapshot.ReadCustomMetadataKeys();

        public IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder()
        {
            return new O3EVolumeImageHeaderHolder(this);
        }

        /// <summary>
        /// Throws NotSupportedException for every argument.
        /// </summary>
        public void UpdateIndexFile(ulong newIndexFile)
        {
            // This is really for DVM stuff
            throw new NotSupportedException("This functionality is for DVM-based repositories. Sorry.");
        }

        public VolumeImageHeader ReadHeader()
        {
            return _volumeSnapshot.ReadVolumeImageHeader();
        }

        public void WriteHeader(VolumeImageHeader header)
        {
            _volumeSnapshot.WriteVolumeImageHeader(header);
        }

        public VolumeImageHeaderLight ReadHeaderLight()
        {
            return _volumeSnapshot.ReadVolumeImageHeaderLight();
        }

        public void WriteHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight)
        {
            _volumeSnapshot.WriteVolumeImageHeaderLight(volumeImageHeaderLight);
        }

        /// <summary>
        /// Casts the registry to IO3EVolumeSnapshotRegistry and wraps the factory's builder, whose
        /// StartWrite takes 8192-byte block units.
        /// </summary>
        public IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters)
        {
            IO3EVolumeSnapshotBuilder snapshotBuilder = _volumeSnapshotBuilderFactory.CreateIncrementalSnapshot((IO3EVolumeSnapshotRegistry)_volumeSnapshot.VolumeSnapshotRegistry, parameters);
            return new O3EBasedVolumeSnapshotBuilder(snapshotBuilder);
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The raw reader is handed to the returned mount.
        /// </summary>
        public IImplementationDependentReadOnlyRawMount MountReadOnlyRaw()
        {
            IO3EVolumeSnapshotRawReaderExtended reader = _volumeSnapshot.StartRawReading();
            return new RecoveryPoints.ImplementationDependent.O3E.DR.O3EBasedReadOnlyRawMount(reader);
        }

        public IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw()
        {
            throw new NotImplementedException("This is absolutely useless for O3E since used only in DVM -> O3E migration feature");
        }

        /// <summary>
        /// includePreviousWrites selects the reader that includes previous writes or the plain one.
        /// The returned mount disposes that reader when it is disposed.
        /// </summary>
        public IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null)
        {
            var volumeSnapshotReader = includePreviousWrites ? _volumeSnapshot.StartReadingWithPreviousWrites() : _volumeSnapshot.StartReading();

            return new O3EBasedReadOnlyMount(volumeSnapshotReader);
        }

        /// <summary>
        /// The returned mount owns the reader-writer and disposes it with itself.
        /// </summary>
        public IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = null)
        {
            var volumeSnapshotReaderWriter = _volumeSnapshot.StartWriting();

            return new O3EBasedWritableMount(volumeSnapshotReaderWriter);
        }

        /// <summary>
        /// olderSnapshot must be an O3EBasedVolumeSnapshot, because the comparison runs against its
        /// underlying snapshot.
        /// </summary>
        public IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites)
        {
            return _volumeSnapshot.GetChangedBlocksSince(
                ((O3EBasedVolumeSnapshot)olderSnapshot).O3ESnapshot,
                includePreviousWrites);
        }

        /// <summary>
        /// After PromoteToSurvivedAfterRollup this only writes a debug log and leaves the snapshot
        /// in place; otherwise it deletes the underlying snapshot.
        /// </summary>
        public void Delete(System.Threading.CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            if (_survivedAfterRollup)
            {
                _logger.Debug("O3E volume snapshot '{0}' should not be deleted when removing old snapshot chains left after rollup/other similar operation", _volumeSnapshot.Specification.Name);
            }
            else
            {
                _volumeSnapshot.Delete();
            }
        }

        /// <summary>
        /// A null parent clears the underlying previous-snapshot link. A non-null parent is cached
        /// as the parent wrapper and linked underneath.
        /// </summary>
        public void SetParent(IImplementationDependentVolumeSnapshot parent, bool allowChangeSpecification = true)
        {
            if (parent == null)
            {
                _volumeSnapshot.SetPreviousSnapshot(null);
            }
            else
            {
                _parentSnapshot = (O3EBasedVolumeSnapshot)parent;
                _volumeSnapshot.SetPreviousSnapshot(_parentSnapshot.O3ESnapshot);
            }
        }

        /// <summary>
        /// Links the child underneath first, then caches the wrapper. A later first read of
        /// ChildSnapshots skips that child's number, so the child is not wrapped twice.
        /// </summary>
        public void AddChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            var o3EChild = (O3EBasedVolumeSnapshot)child;
            _volumeSnapshot.AddNextSnapshot(o3EChild.O3ESnapshot);
            _childSnapshots.Add(o3EChild);
        }

        /// <summary>
        /// Unlinks underneath, then removes this wrapper instance from the cached list.
        /// </summary>
        public void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            O3EBasedVolumeSnapshot castedChild = (O3EBasedVolumeSnapshot)child;
            _volumeSnapshot.RemoveNextSnapshot(castedChild.O3ESnapshot);
            _childSnapshots.Remove(castedChild);
        }

        public void MarkHolistic()
        {
            // Stub
        }

        public void MarkCommitted()
        {
            _volumeSnapshot.MarkCommitted();
        }

        /// <summary>
        /// Same survived-after-rollup gate as Delete: once the flag is set, this only logs.
        /// </summary>
        public void MarkUncommitted()
        {
            if (_survivedAfterRollup)
            {
                _logger.Debug("O3E volume snapshot '{0}' cannot be uncommitted when removing old snapshot chains left after rollup/other similar operation", _volumeSnapshot.Specification.Name);
            }
            else
            {
                _volumeSnapshot.MarkUncommitted();
            }
        }

        public void TryInitializeWritable(VolumeImageHeaderLight volumeImageHeader)
        {
            // Stub
        }

        public void UpdateWritable(VolumeImageHeader volumeImageHeader)
        {
            // Stub
        }

        /// <summary>
        /// Returns the underlying verification task directly.
        /// </summary>
        public Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress)
        {
            return _volumeSnapshot.StartIntegrityVerification(cancellationToken, progress);
        }

        public void PromoteToSurvivedAfterRollup()
        {
            _survivedAfterRollup = true;
        }

        /// <summary>
        /// Disposes and drops only the child list, so a second call does nothing. The underlying
        /// snapshot is not disposed here.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_parentSnapshot", Justification = "No need to dispose it here")]
        public void Dispose()
        {
            if (_childSnapshots != null)
            {
                _childSnapshots.Dispose();
                _childSnapshots = null;
            }
        }

        private void InitializeChildSnapshotsIfNeeded()
        {
            if (!_childrenInitilized)
            {
                var third = _volumeSnapshot.NextSnapshots;
                foreach (IO3EVolumeSnapshot nextSnapshot in third)
                {
                    // The number check covers children added through AddChildSnapshot before the
                    // first read. It scans the list for each next snapshot, so loading n children
                    // costs on the order of n squared comparisons.
                    if (_childSnapshots.All(x => x.Number != nextSnapshot.Specification.Number))
                    {

                        _childSnapshots.Add(new O3EBasedVolumeSnapshot(nextSnapshot));
                    }
                }

                _childrenInitilized = true;
            }
        }

        /// <summary>
        /// A null previous snapshot leaves the cached parent unchanged, including one set earlier
        /// through SetParent.
        /// </summary>
        private void InitializeParentSnapshotIfNeeded()
        {
            if (!_parentInitialized)
            {
                var snapshot = _volumeSnapshot.PreviousSnapshot;
                if (snapshot != null)
                {
                    _parentSnapshot = new O3EBasedVolumeSnapshot((IO3EVolumeSnapshotInternal)snapshot);
                }

                _parentInitialized = true;
            }
        }
    }
}
