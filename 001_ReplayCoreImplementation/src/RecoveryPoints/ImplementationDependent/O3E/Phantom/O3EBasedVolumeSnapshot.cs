/*
 * Wraps one internal O3E volume snapshot, forwarding sizes, metadata, headers, mounts, deletion
 * and commit marks to it while keeping its own cached view of the parent and children. Those links
 * are loaded lazily on first access from the snapshot's Replay-ordered previous and next
 * snapshots. After that, SetParent, AddChildSnapshot and DeleteChildSnapshot keep them in step by
 * changing both the O3E snapshot and the cache. A survived-after-rollup flag held only in this
 * instance makes Delete and MarkUncommitted log and do nothing. Index-file, incremental-build,
 * full-raw and writable-mount calls throw NotSupportedException.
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
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom
{
    /// <summary>
    /// The volume snapshot view of one snapshot of an O3E (Phantom) repository. Parent and children
    /// follow the chain as the Core keeps it (the "according to Replay" links of the snapshot).
    /// A snapshot that survived a rollup is kept by Delete and stays committed.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Why not?")]
    internal sealed class O3EBasedVolumeSnapshot : IO3EBasedVolumeSnapshot
    {
        /// <summary>
        /// One logger shared by all instances, used by Delete and MarkUncommitted.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Held as the internal interface; the constructor's cast throws InvalidCastException for
        /// any other implementation.
        /// </summary>
        private readonly IO3EVolumeSnapshotInternal _volumeSnapshot;
        private O3EBasedVolumeSnapshot _parentSnapshot;
        /// <summary>
        /// Set only by PromoteToSurvivedAfterRollup and cleared only by ResetSurvivedAfterRollup;
        /// it is never read from or written to the O3E snapshot.
        /// </summary>
        private bool _survivedAfterRollup;
        /// <summary>
        /// True once the parent has been loaded or set. From then on, a null _parentSnapshot means
        /// no parent rather than not yet loaded.
        /// </summary>
        private bool _parentInitialized;
        /// <summary>
        /// Set after the first load of the children. Later changes to the next links reach the
        /// cache only through AddChildSnapshot and DeleteChildSnapshot.
        /// </summary>
        private bool _childrenInitialized;
        /// <summary>
        /// Disposed and set to null by Dispose.
        /// </summary>
        private ConcurrentList<O3EBasedVolumeSnapshot> _childSnapshots = new ConcurrentList<O3EBasedVolumeSnapshot>();

        public O3EBasedVolumeSnapshot(IO3EVolumeSnapshot volumeSnapshot)
        {
            if (volumeSnapshot == null)
            {
                throw new ArgumentNullException(nameof(volumeSnapshot));
            }

            // The argument is kept as is; no wrapper is created for its parent or children until
            // they are asked for.
            _volumeSnapshot = (IO3EVolumeSnapshotInternal)volumeSnapshot;
        }

        public ulong Number => _volumeSnapshot.Specification.Number;
        public Guid RepositoryId => _volumeSnapshot.VolumeSnapshotRegistry.RepositoryId.RepositoryId;
        public ulong IndividualSize => _volumeSnapshot.Specification.Size;
        /// <summary>
        /// Example: a size of 100 with a writable size of 30 gives 130.
        /// </summary>
        public ulong IndividualSizePlusIndividualWritableSize => _volumeSnapshot.Specification.Size + _volumeSnapshot.Specification.WritableSize;
        public ulong TotalSize => _volumeSnapshot.TotalSnapshotSize;
        public ulong Capacity => _volumeSnapshot.Specification.Capacity;
        /// <summary>
        /// Both flags are reported as true for every O3E snapshot, whatever its specification
        /// holds.
        /// </summary>
        public bool IsCompressed => true;
        public bool IsDeduplicated => true;
        public string EncryptionKeyId => _volumeSnapshot.Specification.EncryptionKeyId;
        /// <summary>
        /// DateTime.ToUniversalTime treats a value of unspecified kind as local time and leaves one
        /// already in UTC unchanged.
        /// </summary>
        public DateTime UtcModifiedTimestamp => _volumeSnapshot.Specification.Modified.ToUniversalTime();

        /// <summary>
        /// The O3E status flags have the same bits as the implementation-independent ones.
        /// </summary>
        public ImplementationDependentVolumeSnapshotStatus Status => (ImplementationDependentVolumeSnapshotStatus)(int)_volumeSnapshot.Status;

        public IEnumerable<IImplementationDependentVolumeSnapshot> ChildSnapshots { get { InitializeChildSnapshotsIfNeeded(); return _childSnapshots; } }
        public IImplementationDependentVolumeSnapshot ParentSnapshot { get { InitializeParentSnapshotIfNeeded(); return _parentSnapshot; } }
        /// <summary>
        /// Reading ParentSnapshot loads the cached parent first; with no parent the result is 0.
        /// </summary>
        public ulong ParentNumber => ParentSnapshot == null ? 0 : ParentSnapshot.Number;
        public bool HasWritable => _volumeSnapshot.HasWritable;
        public IO3EVolumeSnapshotInternal O3ESnapshot => _volumeSnapshot;
        public RepositoryType StorageType => RepositoryType.O3E;

        public T ReadCustomMetadata<T>(string name) => _volumeSnapshot.ReadCustomMetadata<T>(name);
        public void WriteCustomMetadata<T>(string name, T value) => _volumeSnapshot.WriteCustomMetadata(name, value);
        public IEnumerable<string> ReadCustomMetadataKeys() => _volumeSnapshot.ReadCustomMetadataKeys();

        public IVolumeImageHeaderHolder CreateVolumeImageHeaderHolder()
        {
            return new O3EVolumeImageHeaderHolder(this);
        }

        public void UpdateIndexFile(ulong newIndexFile)
        {
            throw new NotSupportedException("This functionality is for DVM-based repositories.");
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
        /// O3E snapshots are built by the O3E direct and raw builders of the repository, not from a
        /// parent snapshot.
        /// </summary>
        public IImplementationDependentVolumeSnapshotBuilder CreateIncremental(VolumeSnapshotBuilderParameters parameters)
        {
            throw new NotSupportedException("Incremental O3E snapshots are built by the O3E volume image builders of the repository.");
        }

        public IImplementationDependentVolumeSnapshotBuilderDirectToTarget CreateIncrementalDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters)
        {
            throw new NotSupportedException("Incremental O3E snapshots are built by the O3E volume image builders of the repository.");
        }

        public IImplementationDependentReadOnlyRawMount MountReadOnlyRaw()
        {
            return new O3EBasedReadOnlyRawMount(_volumeSnapshot.StartRawReading());
        }

        public IImplementationDependentReadOnlyFullRawMount MountReadOnlyFullRaw()
        {
            throw new NotSupportedException("Full raw mounts are used only for DVM-based repositories.");
        }

        public IImplementationDependentReadOnlyMount MountReadOnly(bool includePreviousWrites, MountFlags? mountFlags = null)
        {
            // With previous writes, the O3E snapshot starts a reader that includes them; otherwise
            // it starts a plain one. Both receive the mount flags.
            var reader = includePreviousWrites
                ? _volumeSnapshot.StartReadingWithPreviousWrites(mountFlags)
                : _volumeSnapshot.StartReading(mountFlags);

            return new O3EBasedReadOnlyMount(reader);
        }

        public IImplementationDependentWritableMount MountWritable(MountFlags? mountFlags = null)
        {
            throw new NotSupportedException("Writable mounts of O3E snapshots are not supported.");
        }

        public IBitmap GetChangedBlocksSince(IImplementationDependentVolumeSnapshot olderSnapshot, bool includePreviousWrites)
        {
            // The older snapshot must be an O3E wrapper; the cast throws InvalidCastException for
            // any other kind.
            return _volumeSnapshot.GetChangedBlocksSince(((O3EBasedVolumeSnapshot)olderSnapshot).O3ESnapshot, includePreviousWrites);
        }

        public void Delete(CancellationToken cancellationToken, bool ignoreExceptions = false)
        {
            // A snapshot kept by a rollup is left in place and only logged, whatever
            // ignoreExceptions says.
            if (_survivedAfterRollup)
            {
                _logger.Debug("O3E volume snapshot '{0}' should not be deleted when removing old snapshot chains left after rollup/other similar operation", _volumeSnapshot.Specification.Name);
                return;
            }

            try
            {
                _volumeSnapshot.Delete();
            }
            catch (Exception e)
            {
                // With ignoreExceptions set, the failure is logged as a warning and swallowed;
                // otherwise it is rethrown with its original stack.
                if (!ignoreExceptions)
                {
                    throw;
                }

                _logger.WarnException(e, "Failed to delete O3E volume snapshot '{0}'", _volumeSnapshot.Specification.Name);
            }
        }

        public void SetParent(IImplementationDependentVolumeSnapshot parent, bool allowChangeSpecification = true)
        {
            // A null parent resets the O3E previous link and clears the cache.
            if (parent == null)
            {
                _volumeSnapshot.ResetPreviousSnapshot();
                _parentSnapshot = null;
            }
            else
            {
                // A non-null parent of another kind throws InvalidCastException here, before the
                // O3E link is touched.
                _parentSnapshot = (O3EBasedVolumeSnapshot)parent;
                _volumeSnapshot.SetPreviousSnapshot(_parentSnapshot.O3ESnapshot);
            }

            // Marking the parent as known keeps the lazy loader from later replacing the value
            // just set.
            _parentInitialized = true;
        }

        public void AddChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            var o3EChild = (O3EBasedVolumeSnapshot)child;
            // The O3E link is added first, so if it throws, the cached list stays unchanged.
            _volumeSnapshot.AddNextSnapshotAccordingToReplay(o3EChild.O3ESnapshot);
            _childSnapshots.Add(o3EChild);
        }

        public void DeleteChildSnapshot(IImplementationDependentVolumeSnapshot child)
        {
            var o3EChild = (O3EBasedVolumeSnapshot)child;
            // The O3E link is removed before the cached wrapper is dropped.
            _volumeSnapshot.RemoveNextSnapshot(o3EChild.O3ESnapshot);
            _childSnapshots.Remove(o3EChild);
        }

        public void MarkHolistic()
        {
            _volumeSnapshot.MarkHolistic();
        }

        public void MarkCommitted()
        {
            _volumeSnapshot.MarkCommitted();
        }

        public void MarkUncommitted()
        {
            // The skip applies only while the flag is set; after ResetSurvivedAfterRollup the
            // snapshot can be uncommitted again.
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
            // O3E snapshots keep their writable data in the snapshot itself.
        }

        public void UpdateWritable(VolumeImageHeader volumeImageHeader)
        {
            // O3E snapshots keep their writable data in the snapshot itself.
        }

        public Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress)
        {
            // The task comes straight from the O3E snapshot; cancellation and progress pass
            // through unchanged.
            return _volumeSnapshot.StartIntegrityVerification(cancellationToken, progress);
        }

        /// <summary>
        /// Marks the snapshot as kept by a rollup; it affects Delete and MarkUncommitted until reset.
        /// </summary>
        public void PromoteToSurvivedAfterRollup()
        {
            _survivedAfterRollup = true;
        }

        public bool IsSurvivedAfterRollup()
        {
            return _survivedAfterRollup;
        }

        public void ResetSurvivedAfterRollup()
        {
            _survivedAfterRollup = false;
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_parentSnapshot", Justification = "No need to dispose it here")]
        public void Dispose()
        {
            // Only the cached child list is disposed. The parent wrapper and the O3E snapshot are
            // left alone, and a second call finds the field null and does nothing.
            if (_childSnapshots != null)
            {
                _childSnapshots.Dispose();
                _childSnapshots = null;
            }
        }

        private void InitializeChildSnapshotsIfNeeded()
        {
            if (!_childrenInitialized)
            {
                // Wraps each Replay-ordered next snapshot, comparing by snapshot number against
                // the wrappers already cached.
                foreach (IO3EVolumeSnapshot nextSnapshot in _volumeSnapshot.NextSnapshotsAccordingToReplay)
                {
                    // Children added before the first enumeration are not duplicated.
                    if (_childSnapshots.All(x => x.Number != nextSnapshot.Specification.Number))
                    {
                        _childSnapshots.Add(new O3EBasedVolumeSnapshot(nextSnapshot));
                    }
                }

                _childrenInitialized = true;
            }
        }

        private void InitializeParentSnapshotIfNeeded()
        {
            if (!_parentInitialized)
            {
                // A snapshot with no previous one leaves the field null but is still marked
                // loaded, so this lookup runs only once.
                var snapshot = _volumeSnapshot.PreviousSnapshotAccordingToReplay;
                if (snapshot != null)
                {
                    _parentSnapshot = new O3EBasedVolumeSnapshot(snapshot);
                }

                _parentInitialized = true;
            }
        }
    }
}
