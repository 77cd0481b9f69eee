/*
 * Represents one stored volume snapshot as a pair of files: a snapshot data file holding block
 * data, and a metadata file holding a serialized container with the specification, the individual
 * and writable bitmaps, and custom metadata (the volume image header sits under the key "header").
 * The specification and both header forms are kept in fields and, when metadata caching is
 * enabled, in the registry's caching service, so reads go memory, then cache, then file. Two
 * linkages are kept: ReplayLinkage (one previous name, a list of next names) and O3ELinkage (one
 * previous and one next name), the latter mirrored into the data file as scids through SetLinkage.
 * Mutators take a lock shared by every instance with the same identifier, re-check the deleted
 * flag inside it, edit the specification and persist it with WriteSpecificationToFile. Marker
 * files in the snapshot's parent directory record creation, commit, expiry and pending-linkage
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Internal;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using CustomMetadataSpecification = Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata.CustomMetadataSpecification;
using Replay.Logging;
using Replay.Common.Contracts.VirtualDiskDriver;
using System.Globalization;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Neighbouring snapshots are resolved lazily through the registry by name and cached in
    /// fields. Every state change is written back to the metadata file at once, so a new instance
    /// built over the same files sees it.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I intentionally created this class to be extremely complicated")]
    internal class O3EVolumeSnapshot : IO3EVolumeSnapshotInternal
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by SnapshotIdentifier.ToString() and static, so separate instances that wrap the
        /// same snapshot share one lock object and serialize their specification read-modify-write
        /// sequences against each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _perNameSpecificationLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Counters record whether each specification or header read was served from memory, from
        /// the caching service or from the metadata file.
        /// </summary>
        private static readonly O3EPerformanceCounters _performanceCounters = O3EPerformanceCounters.Instance;

        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        private readonly IO3EDataFile _metadataFile;
        /// <summary>
        /// Bound to the metadata file; each ReadMetadataContainer call deserializes the whole
        /// container again rather than reusing an earlier result.
        /// </summary>
        private readonly O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer> _serializer;

        /// <summary>
        /// These three locks belong to the instance, unlike the specification lock. One guards the
        /// empty-check-then-delete of the directory above the snapshot directory, one guards
        /// Incomplete, and one serializes custom metadata reads and writes.
        /// </summary>
        private readonly object _deleteSnapshotDirectoryOperationLock = new object();
        private readonly object _completionLock = new object();
        private readonly object _customMetadataLock = new object();

        /// <summary>
        /// Holds the custom metadata only weakly; once the garbage collector reclaims it,
        /// GetCustomMetadataSpecification loads it from the metadata file again.
        /// </summary>
        private readonly WeakReference<CustomMetadataSpecification> _customMetadataSpecification = new WeakReference<CustomMetadataSpecification>(null);

        //mutable data fields
        private IO3ESnapshotDataFile _snapshotFile;
        /// <summary>
        /// Null means "not resolved yet". The getters fill these lazily under the specification
        /// lock, the linkage setters assign them directly, and TakeLinkageFromO3E clears the O3E
        /// pair so they are resolved again.
        /// </summary>
        private IO3EVolumeSnapshot _previousSnapshot;
        private IO3EVolumeSnapshot _previousSnapshotO3E;
        private IList<IO3EVolumeSnapshot> _nextSnapshots;
        private IO3EVolumeSnapshot _nextSnapshotO3E;
        private VolumeImageHeader _volumeImageHeader;
        private VolumeImageHeaderLight _volumeImageHeaderLight;
        private O3EVolumeSnapshotSpecification _specification;

        /// <summary>
        /// Volatile so that the fast checks made outside the lock see the latest value; each
        /// mutator then checks it again inside the lock. Delete sets it before removing any file.
        /// </summary>
        private volatile bool _deleted;
        /// <summary>
        /// Set only by MarkExpired and kept only in memory; while it is true, Delete leaves the
        /// registry entry, the data file, the metadata file and the directory in place.
        /// </summary>
        private bool _isExpired;

        /// <summary>
        /// Only this overload can pass readMetadataIfAbsent as true; the shorter overloads all
        /// chain here with false and leave missing metadata to be loaded on first access. With true
        /// and any of the three values missing, the container is read at once, and if the
        /// "undecided" marker exists, the O3E linkage is rebuilt from the data file.
        /// </summary>
        public O3EVolumeSnapshot(IO3ESnapshotDataFile snapshotFile, IO3EDataFile metadataFile, IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, SnapshotIdentifier snapshotIdentifier, O3EVolumeSnapshotSpecification specification, VolumeImageHeaderLight headerLight, VolumeImageHeader header, bool readMetadataIfAbsent)
        {
            _snapshotFile = snapshotFile;
            _metadataFile = metadataFile;
            _serializer = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(_metadataFile);
            _volumeSnapshotRegistry = volumeSnapshotRegistry;

            SnapshotIdentifier = snapshotIdentifier;
            // When the key already exists, the update function returns the existing value, so the
            // lock made by the first instance is kept and the new object is discarded.
            _perNameSpecificationLocks.AddOrUpdate(snapshotIdentifier.ToString(), new object(), (k, v) => v);

            _specification = specification;
            _volumeImageHeaderLight = headerLight;
            _volumeImageHeader = header;
            if (readMetadataIfAbsent && ((_specification == null || _volumeImageHeaderLight == null) || _volumeImageHeader == null))
            {

                ReadMetadataContainer(true);
                if (GetNeedsTakingLinkageFromO3E())
                {
                    TakeLinkageFromO3E();
                }
            }

            // The open info of the data file is refreshed from the specification on every
            // construction. Reading Specification here loads it from cache or file when it was not
            // passed in; when the file has no open info yet, a fresh one is created.
            var snapshotFileInternal = (IO3ESnapshotDataFileInternal)_snapshotFile;
            snapshotFileInternal.UpdateOpenInfo(fileInfo =>
            {
                if (fileInfo == null)
                {
                    fileInfo = new O3ESnapshotFileOpenInfo();
                }
                // An incremental specification maps to IncrimentalImage and anything else to
                // FullyPopulatedImage; Partial copies the stored incomplete flag, not the
                // device-aware Incomplete property.
                fileInfo.ImageType = Specification.Incremental ? StorageImageType.IncrimentalImage : StorageImageType.FullyPopulatedImage;
                fileInfo.VolumeId = SnapshotIdentifier.VolumeDriverId;
                fileInfo.Partial = Specification.IncompleteInfo.Incomplete;
                fileInfo.Scid = Specification.Scid;
                // The block size is decided by the specification's key id. A non-empty key id
                // selects O3EConstants.BlockSize; anything else gives 8192.
                fileInfo.BlockSize = (uint)(!string.IsNullOrEmpty(Specification.EncryptionKeyId) ? O3EConstants.BlockSize : 8192);
                return fileInfo;
            });
        }
        public O3EVolumeSnapshot(IO3ESnapshotDataFile snapshotFile, IO3EDataFile metadataFile, IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, SnapshotIdentifier snapshotIdentifier, O3EVolumeSnapshotSpecification specification, VolumeImageHeaderLight headerLight, VolumeImageHeader header) : this(snapshotFile, metadataFile, volumeSnapshotRegistry, snapshotIdentifier, specification, headerLight, header, false)
        {
            
        }

        public O3EVolumeSnapshot(IO3ESnapshotDataFile snapshotFile, IO3EDataFile metadataFile, IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, SnapshotIdentifier snapshotIdentifier, O3EVolumeSnapshotSpecification specification) :this(snapshotFile, metadataFile, volumeSnapshotRegistry, snapshotIdentifier, specification, null, null)
        {
        }

        public O3EVolumeSnapshot(IO3ESnapshotDataFile snapshotFile, IO3EDataFile metadataFile, IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, SnapshotIdentifier snapshotIdentifier) : this(snapshotFile, metadataFile, volumeSnapshotRegistry, snapshotIdentifier, null, null, null)
        {
        }

        /// <summary>
        /// Its string form is the key for the shared lock dictionary and for every caching-service
        /// lookup.
        /// </summary>
        public SnapshotIdentifier SnapshotIdentifier { get; }

        /// <summary>
        /// A PreviousImageNumber of 0 in the light header gives NonIncremental. Any other number
        /// gives Incremental, with Orphaned added when the replay predecessor cannot be resolved or
        /// Incomplete is true. For example, number 5 with a predecessor name the registry no longer
        /// finds gives Incremental | Orphaned.
        /// </summary>
        public O3EVolumeSnapshotStatus Status
        {
            get
            {
                VolumeImageHeaderLight volumeImageHeaderLight = ReadVolumeImageHeaderLight();
                O3EVolumeSnapshotStatus status = O3EVolumeSnapshotStatus.NonIncremental;
                if (volumeImageHeaderLight.ReplayInfo.PreviousImageNumber != 0)
                {
                    status = O3EVolumeSnapshotStatus.Incremental;
                    if (PreviousSnapshotAccordingToReplay == null || Incomplete)
                    {
                        status |= O3EVolumeSnapshotStatus.Orphaned;
                    }
                }
                return status;
            }
        }

        /// <summary>
        /// An empty name returns null with no lookup. A lookup that fails leaves the field null, so
        /// every later access looks again and logs the error again. Resolution is checked twice,
        /// around the lock, so concurrent callers resolve once.
        /// </summary>
        public IO3EVolumeSnapshot PreviousSnapshotAccordingToReplay
        {
            get
            {
                if (string.IsNullOrEmpty(Specification.ReplayLinkage.PreviousSnapshotName))
                {
                    return null;
                }
                if (_previousSnapshot == null)
                {
                    lock (GetSpecificationLock())
                    {
                        if (_previousSnapshot == null)
                        {
                            _previousSnapshot = FindPreviousSnapshot();
                        }
                    }
                }
                return _previousSnapshot;
            }
        }

        /// <summary>
        /// Same lazy, double-checked resolution as the replay predecessor, but driven by the O3E
        /// previous name.
        /// </summary>
        public IO3EVolumeSnapshot PreviousSnapshotAccordingToO3E
        {
            get
            {
                if (string.IsNullOrEmpty(Specification.O3ELinkage.PreviousSnapshotName))
                {
                    return null;
                }
                if (_previousSnapshotO3E == null)
                {
                    lock (GetSpecificationLock())
                    {
                        if (_previousSnapshotO3E == null)
                        {
                            _previousSnapshotO3E = FindPreviousSnapshotO3E();
                        }
                    }
                }
                return _previousSnapshotO3E;
            }
        }

        /// <summary>
        /// Built once from the stored next names, skipping names the registry cannot find. The
        /// cached list itself is returned and is later changed in place by the add, remove and
        /// clear methods. An empty list is not null, so it is not rebuilt.
        /// </summary>
        public IEnumerable<IO3EVolumeSnapshot> NextSnapshotsAccordingToReplay
        {
            get
            {
                if (_nextSnapshots == null)
                {
                    lock (GetSpecificationLock())
                    {
                        if (_nextSnapshots == null)
                        {
                            _nextSnapshots = FindNextSnapshots();
                        }
                    }
                }
                return _nextSnapshots;
            }
        }

        /// <summary>
        /// The empty-name check happens inside the lock, so a snapshot with no O3E successor takes
        /// the lock on every access and keeps returning null.
        /// </summary>
        public IO3EVolumeSnapshot NextSnapshotAccordingToO3E
        {
            get
            {
                if (_nextSnapshotO3E == null)
                {
                    lock (GetSpecificationLock())
                    {
                        if (_nextSnapshotO3E == null && !string.IsNullOrEmpty(Specification.O3ELinkage.NextSnapshotName))
                        {
                            _nextSnapshotO3E = _volumeSnapshotRegistry.FindSnapshotByName(Specification.O3ELinkage.NextSnapshotName);
                        }
                    }
                }
                return _nextSnapshotO3E;
            }
        }

        /// <summary>
        /// Each access goes through ReadSpecificationFromFile. When the specification is held in
        /// memory, the same instance is returned every time, and the mutators edit that instance in
        /// place before persisting it.
        /// </summary>
        public O3EVolumeSnapshotSpecification Specification => ReadSpecificationFromFile();

        public bool HasWritable => Specification.HasWritable;

        public IO3ESnapshotDataFile SnapshotDataFile => _snapshotFile;

        public IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry => _volumeSnapshotRegistry;

        private O3ELowLevelConfiguration LowLevelConfiguration => _volumeSnapshotRegistry.LowLevelConfiguration;

        private IO3EMetadataCachingService MetadataCachingService => _volumeSnapshotRegistry.O3EMetadataCachingService;

        /// <summary>
        /// Looked up from the registry by agent id on every access and cast to the internal device
        /// interface.
        /// </summary>
        public IO3EDeviceInternal Device => (IO3EDeviceInternal)VolumeSnapshotRegistry.GetAgentRelatedDevice(SnapshotIdentifier.AgentId);

        /// <summary>
        /// Reports the data file's size, not Specification.Size, which UpdateSnapshotSize derives
        /// from the individual bitmap.
        /// </summary>
        public ulong TotalSnapshotSize => _snapshotFile.DataSize;

        /// <summary>
        /// Returns false whenever the underlying device is unavailable, whatever the stored flag
        /// says. StartWriting and Status use this property, while the readers test the stored flag
        /// directly.
        /// </summary>
        public bool Incomplete
        {
            get
            {
                lock (_completionLock)
                {
                    if (!Device.UnderlyingDeviceAvailable)
                    {
                        return false;
                    }
                    bool incomplete = Specification.IncompleteInfo.Incomplete;
                    return incomplete;
                }
            }
        }

        /// <summary>
        /// Also true while the "condemned" marker exists, so MarkUncommitted makes the snapshot
        /// report as deleted until MarkCommitted removes that marker. Each call checks the device
        /// for the file.
        /// </summary>
        public bool Deleted
        {
            get
            {
                lock (GetSpecificationLock())
                {
                    return _deleted || Device.FileExists(GetUncommittedMarkerFullPath());
                }
            }
        }

        /// <summary>
        /// Raised by UpdateSnapshotSize with the old and new Size in bytes, after the specification
        /// lock has been released.
        /// </summary>
        public event Action<ulong, ulong> SnapshotSizeUpdated;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotReader")]
        public IO3EVolumeSnapshotReader StartReading(Replay.Common.Contracts.VirtualDiskDriver.MountFlags? mountFlags = null)
        {
            if (Specification.IncompleteInfo.Incomplete)
            {
                throw new InvalidOperationException(O3ELocalization.OrphanedSnapshotReadFailed);
            }

            var recordProcessingPipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
            var pipeline = new O3ERecordProcessingPipeline(recordProcessingPipelineParameters);
            try
            {
                bool isBackground = mountFlags.HasValue && mountFlags.Value.HasAnyFlag(Replay.Common.Contracts.VirtualDiskDriver.MountFlags.NoChecksum, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadOnly, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadKeepAlive);
                var dataFileReader = _snapshotFile.StartReading(isBackground ? ReadPriority.CatchUpIOs : ReadPriority.CatchUpMetadataIOs);
                var reader = new O3EVolumeSnapshotReader(dataFileReader, this, pipeline);
                return reader;
            }
            catch (Exception)
            {
                pipeline.Dispose();
                throw;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotReaderWithPreviousWrites")]
        public IO3EVolumeSnapshotReader StartReadingWithPreviousWrites(MountFlags? mountFlags = null)
        {
            if (Specification.IncompleteInfo.Incomplete)
            {
                throw new InvalidOperationException(O3ELocalization.OrphanedSnapshotReadFailed);
            }

            IO3EVolumeSnapshotReader reader;
            bool hasWritable = Specification.HasWritable;
            bool isBackground = mountFlags.HasValue && mountFlags.Value.HasAnyFlag(Replay.Common.Contracts.VirtualDiskDriver.MountFlags.NoChecksum, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadOnly, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadKeepAlive);


            if (hasWritable)
            {
                var recordProcessingPipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
                var pipeline = new O3ERecordProcessingPipeline(recordProcessingPipelineParameters);
                try
                {
                    var dataFileReader = _snapshotFile.StartReadingSpecialSnapshot(isBackground ? ReadPriority.CatchUpIOs : ReadPriority.CatchUpMetadataIOs);
                    reader = new O3EVolumeSnapshotReader(dataFileReader, this, pipeline);
                }
                catch (Exception)
                {
                    pipeline.Dispose();
                    throw;
                }
            }
            else
            {
                reader = StartReading(mountFlags);
            }
            return reader;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotRawReader")]
        public IO3EVolumeSnapshotRawReaderExtended StartRawReading()
        {
            var compress = LowLevelConfiguration.EnableArchiveAndReplicationCompression;
            var decryptAndDecompressPipeline = new O3ERecordProcessingPipeline(new O3ERecordProcessingPipelineParameters { Compress = compress, Encrypt = false, MaxThreads = LowLevelConfiguration.DataProcessingPipelineMaxThreads, Device = Device });
            var compressAndEncryptPipeline = new O3ERecordProcessingPipeline(new O3ERecordProcessingPipelineParameters { Compress = compress, Encrypt = false, SequentialReadWrite = true, Device = Device });
            try
            {
                var reader = new O3EVolumeSnapshotRawReader(_snapshotFile.StartReading(ReadPriority.CatchUpMetadataIOs), decryptAndDecompressPipeline, compressAndEncryptPipeline, this, _volumeSnapshotRegistry.LowLevelConfiguration.ArchiveAndReplicationDataCacheCapacity);
                return reader;
            }
            catch (Exception)
            {
                decryptAndDecompressPipeline.Dispose();
                throw;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is disposed in O3EVolumeSnapshotWriter")]
        public IO3EVolumeSnapshotReaderWriter StartWriting(MountFlags? mountFlags = null)
        {
            if (Incomplete)
            {
                throw new InvalidOperationException(O3ELocalization.IncompleteSnapshotWriteFailed);
            }

            var o3EDataFileRecordProcessingPipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, true);
            var pipeline = new O3ERecordProcessingPipeline(o3EDataFileRecordProcessingPipelineParameters);
            try
            {
                bool isBackground = mountFlags.HasValue && mountFlags.Value.HasAnyFlag(Replay.Common.Contracts.VirtualDiskDriver.MountFlags.NoChecksum, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadOnly, Replay.Common.Contracts.VirtualDiskDriver.MountFlags.ReadKeepAlive);
                var dataFileWriter = _snapshotFile.StartWritingSpecialSnapshot(isBackground ? ReadPriority.CatchUpIOs : ReadPriority.CatchUpMetadataIOs);
                var writer = new O3EVolumeSnapshotWriter(this, dataFileWriter, pipeline);
                return writer;
            }
            catch (Exception)
            {
                pipeline.Dispose();
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Someone should really remove that annoying rule...")]
        public void MarkExpired()
        {
            lock (GetSpecificationLock())
            {
                _isExpired = true;
                var snapshotFileInternal = (IO3ESnapshotDataFileInternal)SnapshotDataFile;
                var parent = snapshotFileInternal.ParentDirectory;

                if (!parent.ContainsFile("doomed"))
                {
                    using (parent.CreateFile("doomed")) { }
                }
            }
        }

        // The way we expire is by creating "doomed" file in the parent directory.
        // This function guarantees that the parent folder will be cleaned and removed as well
        public void DeleteDirectory()
        {
            // A file still named after the identifier only causes a warning; the directory is
            // removed either way, together with its parent if that becomes empty.
            lock (GetSpecificationLock())
            {
                var snapshotFileInternal = (IO3ESnapshotDataFileInternal)SnapshotDataFile;
                var parent = snapshotFileInternal.ParentDirectory;
                var file = parent.FindFile(SnapshotIdentifier.ToString(), true, false);
                if (file != null)
                {
                    _logger.Warn("Snapshot data file still exists in folder while cleaning up after expire. That shouldn't happen!");
                }
                DeleteSnapshotDirectory();
            }
        }

        /// <summary>
        /// The flag is set first, so a failure part-way never leads to a second attempt. When the
        /// parent directory is already gone, only the registry entry is removed. Otherwise the
        /// creation marker is removed ("handicapped" for snapshots created after a rollback, else
        /// "fine-and-shiny"). For a snapshot that is not expired, the registry entry, data file,
        /// metadata file and directory are then removed in that order. Headers are read before
        /// DeleteSnapshot because the registry call takes them as arguments.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Someone should really remove that annoying rule...")]
        public void Delete()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        _deleted = true; //fail-fast deleted flag before deleting files, so in case of exception we will not try to re-delete it
                        var dirPath = O3EPath.GetParent(_snapshotFile.FullPath);
                        if (!Device.DirectoryExists(dirPath)) // we need to check it here since for expired snapshot directory is already deleted
                        {
                            _logger.Warn("Parent directory of the snapshot '{0}' does not exist. This is a serious problem, however we are not going to fail deletion of the snapshot", Specification.Name);
                            var volumeImageHeader = ReadVolumeImageHeader();
                            var volumeImageHeaderLight = ReadVolumeImageHeaderLight();
                            _volumeSnapshotRegistry.DeleteSnapshot(this, volumeImageHeader, volumeImageHeaderLight);
                            return;
                        }
                        var parent = ((IO3EDevice)Device).OpenDirectory(dirPath, false, true);
                        var marker = Specification.IncompleteInfo.IncompleteCreatedAfterRollback ? "handicapped" : "fine-and-shiny";
                        var markerFile = parent.FindFile(marker, false, false);
                        if (markerFile != null)
                        {
                            markerFile.Delete();
                        }
                        if (!_isExpired)
                        {
                            var volumeImageHeader = ReadVolumeImageHeader();
                            var volumeImageHeaderLight = ReadVolumeImageHeaderLight();
                            _volumeSnapshotRegistry.DeleteSnapshot(this, volumeImageHeader, volumeImageHeaderLight);
                            _snapshotFile.Delete();
                        }
                        if (!_isExpired)
                        {
                            _metadataFile.Delete();
                            DeleteSnapshotDirectory();
                        }
                    }
                }
            }
        }

        public IBitmap GetChangedBlocksSince(IO3EVolumeSnapshot snapshot, bool includePreviousWrites)
        {
            IBitmap bitmap;
            // Compared with itself by name, the result is only this snapshot's writable bitmap,
            // whatever includePreviousWrites says.
            if (snapshot.Specification.Name == Specification.Name)
            {
                bitmap = GetWritableBitmap();
            }
            else
            {
                // The chain runs newest first, starting with this snapshot. TakeWhile compares
                // references and stops before the given snapshot, so its own blocks are excluded;
                // if it is not in the chain, every snapshot in the chain is merged.
                IList<IO3EVolumeSnapshot> snapshots = GetChain();
                List<IO3EVolumeSnapshotInternal> snapshotsNoAncestors = snapshots.TakeWhile(x => x != snapshot).Cast<IO3EVolumeSnapshotInternal>().ToList();
                // Capacity is rounded up to whole 8192-byte blocks: a capacity of 1,000,000 bytes
                // gives ceil(122.07) = 123 bits.
                ulong blockBitmapSize = (ulong)Math.Ceiling(Specification.Capacity / 8192d);
                bitmap = new SparseBitmap(blockBitmapSize);
                for (int i = 0; i < snapshotsNoAncestors.Count; i++)
                {
                    IO3EVolumeSnapshotInternal currentSnapshot = snapshotsNoAncestors[i];
                    // Only the first entry, this snapshot, adds its writable bitmap. The
                    // non-short-circuit & gives the same result as && for two bools.
                    if (i == 0 & includePreviousWrites)
                    {
                        bitmap.Merge(currentSnapshot.GetWritableBitmap(), blockBitmapSize);
                    }

                    bitmap.Merge(currentSnapshot.GetIndividualBitmap(), blockBitmapSize);
                }
            }
            return bitmap;
        }

        public Task StartIntegrityVerification(CancellationToken cancellationToken, ProgressCallback progress)
        {
            // The progress total is data size plus metadata size. Each step adds its amount to a
            // shared counter with Interlocked, so reports arriving from the checker's threads
            // accumulate correctly.
            ulong bytesToProcess = _snapshotFile.DataSize + _metadataFile.DataSize;
            long bytesProcessed = 0;

            Action<ulong> individualProgress = progress == null ? (Action<ulong>)null : currently =>
            {
                Interlocked.Add(ref bytesProcessed, (long)currently);
                progress((ulong)bytesProcessed, bytesToProcess);
            };

            var checkerFactory = new VolumeSnapshotIntegrityCheckerFactory();
            IVolumeSnapshotIntegrityChecker snapshotIntegrityChecker = checkerFactory.Create(new SnapshotIntegrityCheckerParameters()
            {
                DataFile = SnapshotDataFile, Bitmap = GetIndividualBitmap(), LowLevelConfiguration = LowLevelConfiguration, PipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, false)
            });
            // Encrypted snapshots check linkage and then checksums in one long-running task;
            // others check linkage only.
            var tasks = new List<Task>
            {
                Specification.IsEncrypted ?
                Task.Factory.StartNew(() =>
                {
                    snapshotIntegrityChecker.VerifyLinkage(this, cancellationToken, individualProgress);
                    snapshotIntegrityChecker.VerifyChecksum(cancellationToken, individualProgress);
                }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default) :
                Task.Factory.StartNew(() =>
                {
                    snapshotIntegrityChecker.VerifyLinkage(this, cancellationToken, individualProgress);
                }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default)
            };
            // The returned task waits on the inner task, so checker failures surface from it
            // wrapped by WaitAll. A success is logged only after the wait returns.
            return Task.Factory.StartNew(() =>
            {
                Task.WaitAll(tasks.ToArray());
                _logger.Trace("Integrity verification of O3E snapshot '{0}' has finished successfully", Specification.Name);
            }, cancellationToken);
        }

        public Task StartDataReadVerification(CancellationToken cancellationToken, ProgressCallback progress)
        {
            // The progress total is the specification's Size. Each value the checker reports is
            // forwarded unchanged instead of being summed as in StartIntegrityVerification.
            ulong bytesToProcess = Specification.Size;
            var parameters = new SnapshotIntegrityCheckerParameters { DataFile = SnapshotDataFile, Bitmap = GetIndividualBitmap(), LowLevelConfiguration = LowLevelConfiguration, PipelineParameters = _volumeSnapshotRegistry.GetPipelineParameters(Specification.EncryptionKeyId, Device, false) };

            var checkerFactory = new VolumeSnapshotIntegrityCheckerFactory();
            IVolumeSnapshotIntegrityChecker snapshotIntegrityChecker = checkerFactory.CreateReadChecker(parameters);


            Action<ulong> individualProgress =
                progress == null ? (Action<ulong>)null : currently => progress(currently, bytesToProcess);

            return Task.Factory.StartNew(() =>
            {
                snapshotIntegrityChecker.VerifyChecksum(cancellationToken, individualProgress);
                _logger.Debug("Data read verification of O3E snapshot '{0}' has finished successfully", Specification.Name);
            }, cancellationToken);
        }

        public void VerifySpecificationIntegrity()
        {
            // Reading either value may itself throw, for example after deletion with nothing
            // cached; a null result is reported as corrupted metadata.
            var specification = Specification;
            var header = ReadVolumeImageHeader();
            if (specification == null || header == null)
            {
                throw new InvalidOperationException(O3ELocalization.SnapshotMetadataCorupted);
            }
        }

        /// <summary>
        /// Served from the weakly cached custom metadata. A missing key gives default(T); a stored
        /// value of another type fails the cast with an InvalidCastException.
        /// </summary>
        public T ReadCustomMetadata<T>(string name)
        {
            lock (_customMetadataLock)
            {
                var customMetadataSpecification = GetCustomMetadataSpecification();
                return customMetadataSpecification.CustomMetadata.ContainsKey(name) ? (T)customMetadataSpecification.CustomMetadata[name] : default(T);
            }
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            lock (_customMetadataLock)
            {
                // The whole container is read fresh, changed and written back. An existing key is
                // overwritten; afterwards the weak cache points at the written copy so the next
                // read needs no file access.
                var metadataContainer = ReadMetadataContainer(false);
                if (metadataContainer.CustomMetadata == null)
                {
                    metadataContainer.CustomMetadata = new CustomMetadataSpecification();
                }

                metadataContainer.CustomMetadata.CustomMetadata[name] = value;
                WriteMetadataContainer(metadataContainer);
                _customMetadataSpecification.SetTarget(metadataContainer.CustomMetadata);
            }
        }

        public IEnumerable<string> ReadCustomMetadataKeys()
        {
            lock (_customMetadataLock)
            {
                // Unlike ReadCustomMetadata, this always reads the file. The keys returned belong
                // to that freshly deserialized copy.
                var metadataContainer = ReadMetadataContainer(false);
                if (metadataContainer.CustomMetadata == null)
                {
                    return new string[0];
                }

                return metadataContainer.CustomMetadata.CustomMetadata.Keys;
            }
        }

        public void UpdateModifiedTimestamp()
        {
            lock (GetSpecificationLock())
            {
                var specification = Specification;
                // The timestamp is taken in UTC.
                specification.Modified = DateTime.UtcNow;
                WriteSpecificationToFile(specification);
            }
        }

        public void UpdateWritableSize(ulong bytesWritten)
        {
            lock (GetSpecificationLock())
            {
                var specification = Specification;
                // The written byte count replaces the stored value; it is not added to it.
                specification.WritableSize = bytesWritten;
                WriteSpecificationToFile(specification);
            }
        }

        public void UpdateWritableBitmap(IBitmap writableBitmap)
        {
            lock (GetSpecificationLock())
            {
                // The bitmap is saved as a byte array inside the container. HasWritable is set
                // both in the container's specification and in the cached _specification, so the
                // write path is picked by readers at once; the cache gets the container's copy.
                var metadataContainer = ReadMetadataContainer(false);
                metadataContainer.Specification.HasWritable = true;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    writableBitmap.Save(memoryStream);
                    metadataContainer.WritableBitmap = memoryStream.ToArray();
                }
                WriteMetadataContainer(metadataContainer);
                _specification.HasWritable = true;
                if (LowLevelConfiguration.EnableMetadataCaching)
                {
                    O3EVolumeSnapshotSpecification specification = metadataContainer.Specification;
                    MetadataCachingService.UpdateSpecification(specification);
                }
            }
        }

        public void UpdateIndividualBitmap(IBitmap modfiedBitmap)
        {
            // After the new bitmap is stored, UpdateSnapshotSize recomputes Size from it: 300 set
            // bits give 300 × 8192 = 2,457,600 bytes.
            var metadataContainer = ReadMetadataContainer(false);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                modfiedBitmap.Save(memoryStream);
                metadataContainer.IndividualBitmap = memoryStream.ToArray();
            }
            WriteMetadataContainer(metadataContainer);
            UpdateSnapshotSize();
        }

        public void MarkHolistic()
        {
            // Creates the "fine-and-shiny" marker if absent and raises the state event:
            // CommittedAfterFailedRollback for snapshots created after a rollback, Holistic
            // otherwise.
            lock (GetSpecificationLock())
            {
                string holisticMarkerFullPath = GetHolisticMarkerFullPath();
                if (!Device.FileExists(holisticMarkerFullPath))
                {
                    using (Device.CreateFile(holisticMarkerFullPath))
                    {
                    }
                }
                O3EVolumeSnapshotCreationState volumeSnapshotCreationState = Specification.IncompleteInfo.IncompleteCreatedAfterRollback ? O3EVolumeSnapshotCreationState.CommittedAfterFailedRollback : O3EVolumeSnapshotCreationState.Holistic;
                var e = new O3EVolumeSnapshotCreationStateChangedEventArgs(Specification.Name, volumeSnapshotCreationState);
                _volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(e);
            }
        }

        public void MarkCommitted()
        {
            // Removing the "condemned" marker lets Deleted stop reporting true for this snapshot;
            // the event state is chosen as in MarkHolistic.
            lock (GetSpecificationLock())
            {
                string uncommittedMarkerFullPath = GetUncommittedMarkerFullPath();
                if (Device.FileExists(uncommittedMarkerFullPath))
                {
                    Device.DeleteFile(uncommittedMarkerFullPath);
                }
                O3EVolumeSnapshotCreationState volumeSnapshotCreationState = Specification.IncompleteInfo.IncompleteCreatedAfterRollback ? O3EVolumeSnapshotCreationState.CommittedAfterFailedRollback : O3EVolumeSnapshotCreationState.Holistic;
                var e = new O3EVolumeSnapshotCreationStateChangedEventArgs(Specification.Name, volumeSnapshotCreationState);
                _volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(e);
            }
        }

        public void MarkUncommitted()
        {
            // Creates the "condemned" marker, raises Individual, and sets the "undecided" marker
            // on both O3E neighbours so they rebuild their O3E linkage from their data files.
            lock (GetSpecificationLock())
            {
                string uncommittedMarkerFullPath = GetUncommittedMarkerFullPath();
                if (!Device.FileExists(uncommittedMarkerFullPath))
                {
                    using (Device.CreateFile(uncommittedMarkerFullPath))
                    {
                    }
                }
                var e = new O3EVolumeSnapshotCreationStateChangedEventArgs(Specification.Name, O3EVolumeSnapshotCreationState.Individual);
                _volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(e);
                TellNextAndPreviousToTakeLinkageFromO3E();
            }
        }

        /// <summary>
        /// Lookup order is memory, then the caching service, then the metadata file. The deleted
        /// check guards only the file read, so copies already in memory or cache are still returned
        /// after deletion. A file read also refreshes the specification and the light header.
        /// </summary>
        public VolumeImageHeader ReadVolumeImageHeader()
        {
            if (_volumeImageHeader == null)
            {
                if (LowLevelConfiguration.EnableMetadataCaching)
                {
                    _volumeImageHeader = MetadataCachingService.GetVolumeImageHeader(SnapshotIdentifier.ToString());
                    if (_volumeImageHeader != null)
                    {
                        _performanceCounters.LoadedVolumeImageHeaderFromCacheCounter.RecordValue(1);
                        return _volumeImageHeader;
                    }
                }
                if (_deleted)
                {
                    throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
                }
                ReadMetadataContainer(true);
                _performanceCounters.LoadedVolumeImageHeaderFromO3ECounter.RecordValue(1);
            }
            else
            {
                _performanceCounters.LoadedVolumeImageHeaderFromMemoryCounter.RecordValue(1);
            }
            return _volumeImageHeader;
        }

        /// <summary>
        /// A header is stored under the "header" custom metadata key and pushed to the cache. A
        /// null header changes nothing on disk but clears both in-memory forms, so the next read
        /// goes back to cache or file. The light header always follows from the four fields copied
        /// here.
        /// </summary>
        public void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader)
        {
            _volumeImageHeader = volumeImageHeader;
            if (_volumeImageHeader != null)
            {
                var metadataContainer = ReadMetadataContainer(false);
                metadataContainer.CustomMetadata.CustomMetadata["header"] = _volumeImageHeader;
                WriteMetadataContainer(metadataContainer);

                if (LowLevelConfiguration.EnableMetadataCaching)
                {
                    MetadataCachingService.UpdateVolumeImageHeader(_volumeImageHeader);
                }
            }
            VolumeImageHeaderLight volumeImageHeaderLight = (_volumeImageHeader == null) ? null : new VolumeImageHeaderLight
            {
                AgentId = _volumeImageHeader.Metadata.AgentId,
                DisplayName = _volumeImageHeader.DisplayName,
                Name = _volumeImageHeader.Name,
                ReplayInfo = _volumeImageHeader.ReplayInfo
            };
            WriteVolumeImageHeaderLight(volumeImageHeaderLight);
        }

        /// <summary>
        /// Falls back to the full header. When that fallback reads the file, ReadMetadataContainer
        /// has already set the light header, so the null check below is false and it is not built a
        /// second time; it is built here only when the full header came from memory or cache.
        /// </summary>
        public VolumeImageHeaderLight ReadVolumeImageHeaderLight()
        {
            if (_volumeImageHeaderLight == null)
            {
                if (LowLevelConfiguration.EnableMetadataCaching)
                {
                    _volumeImageHeaderLight = MetadataCachingService.GetVolumeImageHeaderLight(SnapshotIdentifier.ToString());
                    if (_volumeImageHeaderLight != null)
                    {
                        _performanceCounters.LoadedVolumeImageHeaderLightFromCacheCounter.RecordValue(1);
                        return _volumeImageHeaderLight;
                    }
                }
                if (_deleted)
                {
                    throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
                }
                VolumeImageHeader volumeImageHeader = ReadVolumeImageHeader();
                if (volumeImageHeader != null && _volumeImageHeaderLight == null)
                {
                    _volumeImageHeaderLight = new VolumeImageHeaderLight
                    {
                        DisplayName = volumeImageHeader.DisplayName,
                        Name = volumeImageHeader.Name,
                        ReplayInfo = volumeImageHeader.ReplayInfo,
                        AgentId = volumeImageHeader.Metadata.AgentId
                    };
                    _performanceCounters.LoadedVolumeImageHeaderLightFromO3ECounter.RecordValue(1);
                }
            }
            else
            {
                _performanceCounters.LoadedVolumeImageHeaderLightFromMemoryCounter.RecordValue(1);
            }
            return _volumeImageHeaderLight;
        }

        public void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight)
        {
            // The light form lives only in memory and cache; on disk it is always derived from the
            // stored full header.
            _volumeImageHeaderLight = volumeImageHeaderLight;
            if (_volumeImageHeaderLight != null && LowLevelConfiguration.EnableMetadataCaching)
            {
                MetadataCachingService.UpdateVolumeImageHeaderLight(_volumeImageHeaderLight);
            }
        }

        /// <summary>
        /// Names are compared case-insensitively. A name already present only logs a warning, and
        /// the loaded list gets the snapshot only if no entry there has that name. A new name is
        /// appended to the stored list and, if the list is loaded, to it as well. The specification
        /// is written in both cases.
        /// </summary>
        public void AddNextSnapshotAccordingToReplay(IO3EVolumeSnapshot nextSnapshot)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        string snapshotName = nextSnapshot.Specification.Name;
                        var specification = Specification;
                        if (specification.ReplayLinkage.NextSnapshotNames.Any(x => string.Compare(x, snapshotName, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            // Do not throw to be able to use this function without previous checks
                            _logger.Warn("O3E volume snapshot '{0}' is already in next snapshot list of current snapshot '{1}'", snapshotName, specification.Name);
                            // A list not loaded yet stays unloaded, so NextSnapshotsAccordingToReplay
                            // later fills it from the names in the specification.
                            if (_nextSnapshots != null && !_nextSnapshots.Any(x => String.Equals(x.Specification.Name, snapshotName, StringComparison.OrdinalIgnoreCase)))
                            {
                                _nextSnapshots.Add(nextSnapshot);
                            }
                        }
                        else
                        {
                            specification.ReplayLinkage.NextSnapshotNames.Add(snapshotName);
                            if (_nextSnapshots != null)
                            {
                                _nextSnapshots.Add(nextSnapshot);
                            }
                        }
                        WriteSpecificationToFile(specification);
                    }
                }
            }
        }

        public void ClearNextSnapshotsAccordingToReplay()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        var specification = Specification;
                        specification.ReplayLinkage.NextSnapshotNames.Clear();
                        if (_nextSnapshots == null)
                        {
                            // An empty list is created instead of leaving null, so the getter will
                            // not rebuild it from the now cleared names.
                            _nextSnapshots = new List<IO3EVolumeSnapshot>();
                        }
                        _nextSnapshots.Clear();
                        WriteSpecificationToFile(specification);
                    }
                }
            }
        }

        public void AddNextSnapshotAccordingToReplayAndSetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        if (updateInternalLinkage)
                        {
                            // The "undecided" marker is created before the data file linkage
                            // changes and removed only after the specification is written. An
                            // exception in between leaves the marker, which says that the stored
                            // O3E linkage must be rebuilt from the data file.
                            SetNeedsTakingLinkageFromO3E(true);
                        }
                        string snapshotName = nextSnapshot.Specification.Name;
                        var specification = Specification;
                        if (specification.ReplayLinkage.NextSnapshotNames.Any(x => string.Compare(x, snapshotName, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            // Do not throw to be able to use this function without previous checks
                            _logger.Warn("O3E volume snapshot '{0}' is already in next snapshot list of current snapshot '{1}'", snapshotName, specification.Name);
                            if (_nextSnapshots != null && !_nextSnapshots.Any(x => String.Equals(x.Specification.Name, snapshotName, StringComparison.OrdinalIgnoreCase)))
                            {
                                _nextSnapshots.Add(nextSnapshot);
                            }
                        }
                        else
                        {
                            specification.ReplayLinkage.NextSnapshotNames.Add(snapshotName);
                            if (_nextSnapshots != null)
                            {
                                _nextSnapshots.Add(nextSnapshot);
                            }
                        }
                        // The O3E successor is set even when the replay list already held the
                        // name.
                        specification.O3ELinkage.NextSnapshotName = snapshotName;
                        if (updateInternalLinkage)
                        {
                            // Only the child scid is passed; the parent and base positions get 0.
                            LogLinkage(() => SnapshotDataFile.SetLinkage(0, nextSnapshot.Specification.Scid, 0), "Add Next Snapshot According To Replay And Set Next Snapshot According To O3E");
                        }
                        WriteSpecificationToFile(specification);
                        _nextSnapshotO3E = nextSnapshot;
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same marker bracketing as above, without touching the replay list of next names.
        /// </summary>
        public void SetNextSnapshotAccordingToO3E(IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(true);
                        }
                        var specification = Specification;
                        specification.O3ELinkage.NextSnapshotName = nextSnapshot.Specification.Name;
                        if (updateInternalLinkage)
                        {
                            LogLinkage(() => SnapshotDataFile.SetLinkage(0, nextSnapshot.Specification.Scid, 0), "Set Next Snapshot According To O3E");
                        }
                        WriteSpecificationToFile(specification);
                        _nextSnapshotO3E = nextSnapshot;
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(false);
                        }
                    }
                }
            }
        }

        public void SetPreviousSnapshotAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, bool updateInternalLinkage)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(true);
                        }
                        var specification = Specification;
                        // Naming an O3E predecessor clears AbsentPreviousSnapshotO3E, which can
                        // change completeness, so the Partial flag in the open info is refreshed
                        // below.
                        specification.O3ELinkage.PreviousSnapshotName = previousSnapshot.Specification.Name;
                        specification.IncompleteInfo.AbsentPreviousSnapshotO3E = false;
                        if (updateInternalLinkage)
                        {
                            LogLinkage(() => SnapshotDataFile.SetLinkage(previousSnapshot.Specification.Scid, 0, 0), "Set Previous Snapshot According To O3E");
                        }
                        WriteSpecificationToFile(specification);
                        _previousSnapshotO3E = previousSnapshot;
                        if (updateInternalLinkage)
                        {
                            var snapshotFileInternal = (IO3ESnapshotDataFileInternal)_snapshotFile;
                            snapshotFileInternal.UpdateOpenInfo(fileInfo =>
                            {
                                fileInfo.Partial = Specification.IncompleteInfo.Incomplete;
                                _logger.Debug("Snapshot '{0}' is '{1}' partial", Specification.Name, Specification.IncompleteInfo.Incomplete ? string.Empty : "not");
                                return fileInfo;
                            });
                        }
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(false);
                        }
                    }
                }
            }
        }

        public void SetBaseToSelfInO3E()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        // Only the base position gets this snapshot's own scid; the specification
                        // and the "undecided" marker are not touched.
                        LogLinkage(() => SnapshotDataFile.SetLinkage(0, 0, Specification.Scid), "Set base snapshot to self in O3E");
                    }
                }
            }
        }

        public void SetRelatedSnapshotsAccordingToO3E(IO3EVolumeSnapshot previousSnapshot, IO3EVolumeSnapshot nextSnapshot, bool updateInternalLinkage)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(true);
                        }
                        var specification = Specification;
                        // A null argument keeps the stored name and the cached reference. The
                        // absent flag is cleared only when a predecessor is given. For example, a
                        // predecessor with scid 12 and no successor calls SetLinkage(12, 0, 0) and
                        // keeps the stored next name.
                        specification.O3ELinkage.PreviousSnapshotName = previousSnapshot != null ? previousSnapshot.Specification.Name : specification.O3ELinkage.PreviousSnapshotName;
                        specification.O3ELinkage.NextSnapshotName = nextSnapshot != null ? nextSnapshot.Specification.Name : specification.O3ELinkage.NextSnapshotName;
                        specification.IncompleteInfo.AbsentPreviousSnapshotO3E = previousSnapshot == null && specification.IncompleteInfo.AbsentPreviousSnapshotO3E;
                        if (updateInternalLinkage)
                        {
                            ulong parentScid = (ulong)(previousSnapshot != null ? previousSnapshot.Specification.Scid : 0);
                            ulong childScid = (ulong)(nextSnapshot != null ? nextSnapshot.Specification.Scid : 0);
                            LogLinkage(() => SnapshotDataFile.SetLinkage(parentScid, childScid, 0), "Set Related Snapshots According To O3E");
                        }
                        WriteSpecificationToFile(specification);
                        _previousSnapshotO3E = previousSnapshot ?? _previousSnapshotO3E;
                        _nextSnapshotO3E = nextSnapshot ?? _nextSnapshotO3E;
                        if (updateInternalLinkage)
                        {
                            var snapshotFileInternal = (IO3ESnapshotDataFileInternal)_snapshotFile;
                            snapshotFileInternal.UpdateOpenInfo(fileInfo =>
                            {
                                fileInfo.Partial = Specification.IncompleteInfo.Incomplete;
                                _logger.Debug("Snapshot '{0}' is '{1}' partial", Specification.Name, Specification.IncompleteInfo.Incomplete ? string.Empty : "not");
                                return fileInfo;
                            });
                        }
                        if (updateInternalLinkage)
                        {
                            SetNeedsTakingLinkageFromO3E(false);
                        }
                    }
                }
            }
        }

        public void RemoveNextSnapshot(IO3EVolumeSnapshot nextSnapshot)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        string snapshotName = nextSnapshot.Specification.Name;
                        var specification = Specification;
                        // The stored name is removed with ordinal, case-sensitive matching, and
                        // the loaded list removes by object equality, unlike the string overload,
                        // which matches the loaded list case-insensitively.
                        specification.ReplayLinkage.NextSnapshotNames.Remove(snapshotName);
                        if (_nextSnapshots != null)
                        {
                            _nextSnapshots.Remove(nextSnapshot);
                        }
                        WriteSpecificationToFile(specification);
                    }
                }
            }
        }

        public void ForceUpdateSpecification()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        // Skips the in-memory copy; with metadata caching enabled the cache copy
                        // is taken, and the file is read only when the cache misses.
                        this.ReadSpecificationFromFile(true);
                    }
                }
            }
        }

        /// <summary>
        /// Preconditions: this snapshot was created after a rollback, and the rolled-back one is
        /// complete. Inside the try, a fully populated replacement data file is built and filled,
        /// and the O3E successor is checked; any failure deletes the new file and leaves the old
        /// one in use. After the try, the files are swapped, the old file is deleted, linkage is
        /// rebuilt around the new scid, and the "handicapped" marker gives way to "fine-and-shiny".
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No")]
        public void FixIncompleteAfterRollback(IO3EVolumeSnapshotInternal rolledBackSnapshot)
        {
            if (!Specification.IncompleteInfo.IncompleteCreatedAfterRollback)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture ,"Snapshot '{0}' is not 'incomplete created after rollback'", Specification.Name));
            }
            if (rolledBackSnapshot.Specification.IncompleteInfo.Incomplete)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Snapshot '{0}' cannot be incomplete", rolledBackSnapshot.Specification.Name));
            }
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        O3ESnapshotDataFile newDataFile = null;
                        IO3EVolumeSnapshotInternal nextSnapshot = null;
                        var snapshotFileInternal = (IO3ESnapshotDataFileInternal)SnapshotDataFile;
                        var parent = snapshotFileInternal.ParentDirectory;
                        try
                        {
                            var header = ReadVolumeImageHeaderLight();
                            // With agent id A, replay id 7 and number 3, the name is
                            // "A#7#3-snapshot".
                            var newSnapshotName = string.Format(CultureInfo.InvariantCulture ,"{0}-{1}",string.Format(CultureInfo.InvariantCulture ,"{0}#{1}#{2}", header.AgentId, header.ReplayInfo.Id, header.ReplayInfo.Number), "snapshot");

                            // In case of using Clean on another node it is possible that directory may already exist
                            var snapshotDirectory = parent.FindFile(newSnapshotName, false, true);
                            if (snapshotDirectory != null && snapshotDirectory.Exists)
                            {
                                snapshotDirectory.Delete();
                            }

                            // The new file reuses the current volume id, takes its size from the
                            // rolled-back snapshot, and records that snapshot's scid as the
                            // rollback image.
                            var openInfo = new O3ESnapshotFileOpenInfo
                            {
                                CreateAfterRollback = true,
                                ImageType = StorageImageType.FullyPopulatedImage,
                                Partial = true,
                                RollbackImageScid = rolledBackSnapshot.Specification.Scid,
                                VolumeId = snapshotFileInternal.OpenInfo.VolumeId,
                                Size = rolledBackSnapshot.Specification.Size,
                                BlockSize = (uint)(!string.IsNullOrEmpty(rolledBackSnapshot.Specification.EncryptionKeyId) ? O3EConstants.BlockSize : 8192)
                            };
                            var snapshotFile = parent.CreateSnapshotFile(newSnapshotName, openInfo);
                            snapshotDirectory = parent.FindFile(newSnapshotName, false, true);
                            newDataFile = new O3ESnapshotDataFile(snapshotDirectory, snapshotFile, openInfo, _volumeSnapshotRegistry.LowLevelConfiguration);
                            newDataFile.UpdateOpenInfo(oi =>
                            {
                                oi.Scid = snapshotFile.Scid;
                                return oi;
                            });
                            // Only extents set in this snapshot's individual bitmap are copied, at
                            // the same offsets. An extent at index 10 with length 4 copies 32,768
                            // bytes starting at byte 81,920.
                            IBitmap individualBitmap = GetIndividualBitmap();
                            using (var reader = SnapshotDataFile.StartReading(ReadPriority.CatchUpMetadataIOs))
                            using (var writer = newDataFile.StartWriting())
                            {
                                uint blockSize = (uint)(Specification.IsEncrypted ? O3EConstants.BlockSize : 8192);
                                foreach (var extent in individualBitmap.EnumerateExtents())
                                {
                                    reader.MergeTo(writer, extent.Index * blockSize, extent.Index * blockSize, extent.Length * blockSize, CancellationToken.None);
                                }
                            }
                            // The successor is resolved before the swap; if its data file already
                            // names a parent scid, the exception is thrown inside the try, so the
                            // new file is removed.
                            nextSnapshot = string.IsNullOrEmpty(Specification.O3ELinkage.NextSnapshotName) ? null : (IO3EVolumeSnapshotInternal)NextSnapshotAccordingToO3E;
                            if (nextSnapshot != null)
                            {
                                IO3ESnapshotDataFile nextSnapshotFile = nextSnapshot.SnapshotDataFile;
                                O3ELinkageInfo nextSnapshotLinkage = nextSnapshotFile.GetLinkage();
                                if (nextSnapshotLinkage.ParentScid != 0)
                                {
                                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture ,"Next snapshot file '{0}:{1} already has previous snapshot file '{2}'", nextSnapshot.Specification.Name, nextSnapshot.Specification.Scid, nextSnapshotLinkage.ParentScid));
                                }
                            }
                        }
                        catch
                        {
                            if (newDataFile != null)
                            {
                                newDataFile.Delete();
                            }
                            throw;
                        }
                        IO3ESnapshotDataFile oldDataFile = _snapshotFile;
                        _snapshotFile = newDataFile;
                        // The new scid must be in the specification before the successor relinks
                        // below, because the successor reads this snapshot's Specification.Scid as
                        // its parent.
                        var specification = Specification;
                        specification.Scid = _snapshotFile.DataFileScid;
                        specification.IncompleteInfo.AbsentRolledBackSnapshotO3E = false;
                        WriteSpecificationToFile(specification);
                        oldDataFile.Delete();
                        if (nextSnapshot != null)
                        {
                            nextSnapshot.SetPreviousSnapshotAccordingToO3E(this, true);
                        }
                        SetBaseToSelfInO3E();
                        // SetPreviousSnapshot recomputes the predecessor number and the Partial
                        // flag against the new file.
                        IO3EVolumeSnapshot previousSnapshot = string.IsNullOrEmpty(Specification.ReplayLinkage.PreviousSnapshotName) ? null : PreviousSnapshotAccordingToReplay;
                        if (previousSnapshot != null)
                        {
                            SetPreviousSnapshot(previousSnapshot);
                        }
                        O3EVolumeSnapshotCreationStateChangedEventArgs e = new O3EVolumeSnapshotCreationStateChangedEventArgs(Specification.Name, O3EVolumeSnapshotCreationState.Holistic);
                        _volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(e);
                        var markerFile = parent.FindFile("handicapped", false, true);
                        if (markerFile != null && markerFile.Exists)
                        {
                            markerFile.Delete();
                        }
                        using (parent.CreateFile("fine-and-shiny")) { }
                    }
                }
            }
        }

        public void TakeLinkageFromO3E()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        // Rebuilds the O3E names from the scids stored in the data file, then
                        // drops the cached neighbours so the getters resolve them again, and
                        // finally clears the "undecided" marker.
                        var specification = Specification;
                        specification.O3ELinkage = ReadO3ELinkage();
                        _logger.Debug("Snapshot '{0}:{1}' has the following linkage:\nnext '{2}'\nprevious '{3}'", specification.Name, specification.Scid, specification.O3ELinkage.NextSnapshotName, specification.O3ELinkage.PreviousSnapshotName);
                        WriteSpecificationToFile(specification);
                        _nextSnapshotO3E = null;
                        _previousSnapshotO3E = null;
                        SetNeedsTakingLinkageFromO3E(false);
                    }
                }
            }
        }

        public O3ELinkage ReadO3ELinkage()
        {
            O3ELinkageInfo linkageInfo = SnapshotDataFile.GetLinkage();
            var header = ReadVolumeImageHeaderLight();
            var o3ELinkage = new O3ELinkage();
            // Scids are mapped to names only among the snapshots stored for the same agent and
            // replay id. A zero scid gives a null name, and an unknown scid gives a null name plus
            // a warning. Two snapshots sharing a scid make SingleOrDefault throw.
            ICollection<IO3EVolumeSnapshotInternal> agentVolumeSnapshotsStorage = _volumeSnapshotRegistry.GetAgentVolumeSnapshotsStorage(header.AgentId, header.ReplayInfo.Id).Values;
            IO3EVolumeSnapshotInternal nextO3ESnapshot = linkageInfo.ChildScid == 0UL ? null : agentVolumeSnapshotsStorage.SingleOrDefault(x => x.Specification.Scid == linkageInfo.ChildScid);
            IO3EVolumeSnapshotInternal previousO3ESnapshot = linkageInfo.ParentScid == 0UL ? null : agentVolumeSnapshotsStorage.SingleOrDefault(x => x.Specification.Scid == linkageInfo.ParentScid);
            o3ELinkage.NextSnapshotName = (nextO3ESnapshot == null) ? null : nextO3ESnapshot.Specification.Name;
            o3ELinkage.PreviousSnapshotName = (previousO3ESnapshot == null) ? null : previousO3ESnapshot.Specification.Name;
            if (nextO3ESnapshot == null && linkageInfo.ChildScid != 0UL)
            {
                _logger.Warn("New next snapshot with scid '{0}' has not been found in registry", linkageInfo.ChildScid);
            }
            if (previousO3ESnapshot == null && linkageInfo.ParentScid != 0UL)
            {
                _logger.Warn("New previous snapshot with scid '{0}' has not been found in registry", linkageInfo.ParentScid);
            }
            return o3ELinkage;
        }

        public void SetNeedsTakingLinkageFromO3E(bool needs)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        // Creating or deleting the "undecided" marker is idempotent; after
                        // deletion the call does nothing.
                        var markerFile = GetNeedsTakingLinkageFromO3EMarkerFullPath();
                        if (needs)
                        {
                            if (!Device.FileExists(markerFile))
                            {
                                using (Device.CreateFile(markerFile)) { }
                            }
                        }
                        else
                        {
                            if (Device.FileExists(markerFile))
                            {
                                Device.DeleteFile(markerFile);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a deleted snapshot without looking at the device.
        /// </summary>
        public bool GetNeedsTakingLinkageFromO3E()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        var markerFile = GetNeedsTakingLinkageFromO3EMarkerFullPath();
                        return Device.FileExists(markerFile);
                    }
                }
            }
            return false;
        }

        public void RemoveNextSnapshot(string nextSnapshotName)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        var specification = Specification;
                        // The stored list loses the name by ordinal match, while every loaded
                        // entry whose name matches case-insensitively is removed; the matches are
                        // copied to a list first so the loop does not change the list it is
                        // reading.
                        specification.ReplayLinkage.NextSnapshotNames.Remove(nextSnapshotName);
                        if (_nextSnapshots != null)
                        {
                            var scheduledForRemovalNextSnapshots = _nextSnapshots.Where(x =>
                            {
                                return string.Compare(x.Specification.Name, nextSnapshotName, StringComparison.OrdinalIgnoreCase) == 0;
                            }).ToList();
                            foreach (var scheduledForRemovalNextSnapshot in scheduledForRemovalNextSnapshots)
                            {
                                _nextSnapshots.Remove(scheduledForRemovalNextSnapshot);
                            }
                        }
                        WriteSpecificationToFile(specification);
                    }
                }
            }
        }

        public void ResetPreviousSnapshot()
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        // Clears the name, number and absent flag without the guard
                        // SetPreviousSnapshot applies to incomplete snapshots, then refreshes
                        // Partial, since completeness may have changed.
                        var specification = Specification;
                        _logger.Info("Resetting previous O3E volume snapshot of current snapshot '{0}' to null", Specification.Name);
                        specification.ReplayLinkage.PreviousSnapshotName = null;
                        specification.ReplayLinkage.PreviousSnapshotNumber = 0UL;
                        specification.IncompleteInfo.AbsentPreviousSnapshotReplay = false;
                        WriteSpecificationToFile(specification);
                        _previousSnapshot = null;
                        var snapshotFileInternal = (IO3ESnapshotDataFileInternal)_snapshotFile;
                        snapshotFileInternal.UpdateOpenInfo(fileInfo =>
                        {
                            fileInfo.Partial = Specification.IncompleteInfo.Incomplete;
                            return fileInfo;
                        });
                    }
                }
            }
        }

        public void SetPreviousSnapshot(IO3EVolumeSnapshot previousSnapshot)
        {
            if (!_deleted)
            {
                lock (GetSpecificationLock())
                {
                    if (!_deleted)
                    {
                        var specification = Specification;
                        string previousSnapshotName = previousSnapshot != null ? previousSnapshot.Specification.Name : null;
                        string specificationPreviousSnapshotName = specification.ReplayLinkage.PreviousSnapshotName;
                        // Clearing the predecessor of an incomplete snapshot that still names one
                        // is ignored, so the stored link survives.
                        if (string.IsNullOrEmpty(previousSnapshotName) && !string.IsNullOrEmpty(specificationPreviousSnapshotName) && specification.IncompleteInfo.Incomplete)
                        {
                            return;
                        }
                        if (string.IsNullOrEmpty(previousSnapshotName))
                        {
                            _logger.Trace("Resetting previous O3E volume snapshot of current snapshot '{0}' to null", Specification.Name);
                        }
                        specification.ReplayLinkage.PreviousSnapshotName = previousSnapshotName;
                        // The number is the registry's hash of the predecessor name, or 0 when
                        // none is given; the absent flag is cleared when a predecessor is given
                        // and kept when null is passed.
                        specification.ReplayLinkage.PreviousSnapshotNumber = (ulong)(previousSnapshotName != null ? _volumeSnapshotRegistry.CalculateVolumeSpecificationHash(previousSnapshotName) : 0);
                        specification.IncompleteInfo.AbsentPreviousSnapshotReplay = previousSnapshot == null && specification.IncompleteInfo.AbsentPreviousSnapshotReplay;
                        WriteSpecificationToFile(specification);
                        _previousSnapshot = previousSnapshot;
                        var snapshotFileInternal = (IO3ESnapshotDataFileInternal)_snapshotFile;
                        snapshotFileInternal.UpdateOpenInfo(fileInfo =>
                        {
                            fileInfo.Partial = Specification.IncompleteInfo.Incomplete;
                            return fileInfo;
                        });
                    }
                }
            }
        }

        public IBitmap GetAllocatedBlocks()
        {
            // Merges the whole replay chain, so an incomplete snapshot throws here.
            return GetCumulativeBitmap();
        }

        public IBitmap GetIndividualAllocatedBlocks()
        {
            return GetIndividualBitmap();
        }

        public ulong GetMaxBlockOffset()
        {
            var snapshots = GetChain();
            // Uses the last extent of each snapshot's individual bitmap; an extent at index 100
            // with length 5 ends at block 104. A snapshot with an empty bitmap makes Last throw.
            ulong maxBlockOffset = snapshots.Cast<IO3EVolumeSnapshotInternal>().Select(x => x.GetIndividualBitmap().EnumerateExtents().Last()).Max(x => x.Index + x.Length - 1);
            return maxBlockOffset;
        }

        public ulong GetIndividualMaxBlockOffset()
        {
            var lastBlock = GetIndividualBitmap().EnumerateExtents().Last();
            ulong maxBlockOffset = lastBlock.Index + lastBlock.Length - 1;
            return maxBlockOffset;
        }

        public IBitmap GetIndividualBitmap()
        {
            // Deserialized from the container on every call, so callers get an independent bitmap
            // they may change.
            var metadataContainer = ReadMetadataContainer(false);
            using (MemoryStream memoryStream = new MemoryStream(metadataContainer.IndividualBitmap))
            {
                SparseBitmap sparseBitmap = new SparseBitmap(0uL);
                sparseBitmap.Load(memoryStream);
                return sparseBitmap;
            }
        }

        public IBitmap GetWritableBitmap()
        {
            var metadataContainer = ReadMetadataContainer(false);
            if (metadataContainer.WritableBitmap != null)
            {
                using (MemoryStream memoryStream = new MemoryStream(metadataContainer.WritableBitmap))
                {
                    var sparseBitmap = new SparseBitmap(0uL);
                    sparseBitmap.Load(memoryStream);
                    return sparseBitmap;
                }
            }
            // A missing writable bitmap gives an empty bitmap and a warning, not an exception.
            _logger.Warn("Snapshot '{0}' does not have writable bitmap so empty bitmap will be returned", Specification.Name);
            var emptyBitmap = new SparseBitmap(0uL);
            return emptyBitmap;
        }

        public IBitmap GetCumulativeBitmap()
        {
            if (Specification.IncompleteInfo.Incomplete)
            {
                throw new InvalidOperationException("Cannot get cumulative bitmap of orphaned snapshot");
            }
            // The largest capacity in the chain sets the bitmap size, divided by 8192 and rounded
            // down: 81,920 bytes gives 10 bits. Every chain member's individual bitmap is merged
            // in.
            var snapshots = GetChain().Cast<IO3EVolumeSnapshotInternal>().ToList();
            ulong capacity = snapshots.Max(x => x.Specification.Capacity);
            ulong bitmapBlockSize = capacity / 8192UL;
            SparseBitmap sparseBitmap = new SparseBitmap(bitmapBlockSize);
            foreach (IO3EVolumeSnapshotInternal snapshot in snapshots)
            {
                sparseBitmap.Merge(snapshot.GetIndividualBitmap(), bitmapBlockSize);
            }
            IBitmap bitmap = sparseBitmap;
            return bitmap;
        }

        private void DeleteSnapshotDirectory()
        {
            // Removes the snapshot's own directory, then the directory above it, but only if that
            // one is empty; the existence check is repeated under the lock before the delete.
            string parentPath = O3EPath.GetParent(_snapshotFile.FullPath);
            IO3EDirectory parent = ((IO3EDevice)Device).OpenDirectory(parentPath, false, true);
            parent.Delete();
            parentPath = O3EPath.GetParent(parentPath);
            if (Device.DirectoryExists(parentPath))
            {
                lock (_deleteSnapshotDirectoryOperationLock)
                {
                    if (Device.DirectoryExists(parentPath))
                    {
                        parent = ((IO3EDevice)Device).OpenDirectory(parentPath, false, true);
                        if (parent.IsEmpty())
                        {
                            parent.Delete();
                        }
                    }
                }
            }
        }

        private void UpdateSnapshotSize()
        {
            ulong oldSize;
            ulong newSize;
            // Size is set bits times 8192, persisted under the specification lock. The event is
            // raised afterwards with the before and after values.
            lock (GetSpecificationLock())
            {
                var specification = Specification;
                oldSize = specification.Size;
                specification.Size = GetIndividualBitmap().CountSetBits() * 8192UL;
                newSize = specification.Size;
                WriteSpecificationToFile(specification);
            }
            if (SnapshotSizeUpdated != null)
            {
                SnapshotSizeUpdated(oldSize, newSize);
            }
        }

        private O3EVolumeSnapshotSpecification ReadSpecificationFromFile(bool forceReadFromOrigin = false)
        {
            // A forced read skips the in-memory copy only. The cache still comes before the file,
            // and only the file path refuses deleted snapshots. The unforced fast path returns the
            // field without locking.
            if (_specification == null || forceReadFromOrigin)
            {
                lock (GetSpecificationLock())
                {
                    if (LowLevelConfiguration.EnableMetadataCaching)
                    {
                        _specification = MetadataCachingService.GetVolumeSnapshotSpecification(SnapshotIdentifier.ToString());
                        if (_specification != null)
                        {
                            _performanceCounters.LoadedVolumeSnapshotSpecificationFromCacheCounter.RecordValue(1);
                            return _specification;
                        }
                    }
                    if (_deleted)
                    {
                        throw new InvalidOperationException(RecoveryPointsLocalization.SnapshotHasBeenDeleted);
                    }
                    ReadMetadataContainer(true);
                    _performanceCounters.LoadedVolumeSnapshotSpecificationFromO3ECounter.RecordValue(1);
                }
            }
            else
            {
                _performanceCounters.LoadedVolumeSnapshotSpecificationFromMemoryCounter.RecordValue(1);
            }
            return _specification;
        }

        private void WriteSpecificationToFile(O3EVolumeSnapshotSpecification specification)
        {
            // The field is replaced first. The container is then re-read without touching
            // in-memory fields, so only its specification is swapped before the whole container is
            // written back. Callers hold the specification lock.
            _specification = specification;
            var metadataContainer = ReadMetadataContainer(false);
            metadataContainer.Specification = _specification;
            WriteMetadataContainer(metadataContainer);
            if (LowLevelConfiguration.EnableMetadataCaching)
            {
                MetadataCachingService.UpdateSpecification(specification);
            }
        }

        private IList<IO3EVolumeSnapshot> GetChain()
        {
            // Newest first, starting with this snapshot; a predecessor that cannot be resolved
            // ends the chain there.
            var snapshotChain = new List<IO3EVolumeSnapshot>();
            for (IO3EVolumeSnapshot snapshot = this; snapshot != null; snapshot = snapshot.PreviousSnapshotAccordingToReplay)
            {
                snapshotChain.Add(snapshot);
            }
            return snapshotChain;
        }

        private IO3EVolumeSnapshot FindPreviousSnapshot()
        {
            // A name the registry cannot resolve is logged as an error and gives null.
            string previousSnapshotName = Specification.ReplayLinkage.PreviousSnapshotName;
            IO3EVolumeSnapshot previousSnapshot = string.IsNullOrEmpty(previousSnapshotName) ? null : _volumeSnapshotRegistry.FindSnapshotByName(previousSnapshotName);
            if (previousSnapshot == null && !string.IsNullOrEmpty(previousSnapshotName))
            {
                _logger.Error("Could not find previous snapshot '{0}' of current snapshot '{1}'", previousSnapshotName, Specification.Name);
            }
            return previousSnapshot;
        }

        private IO3EVolumeSnapshot FindPreviousSnapshotO3E()
        {
            string previousSnapshotName = Specification.O3ELinkage.PreviousSnapshotName;
            IO3EVolumeSnapshot previousSnapshot = string.IsNullOrEmpty(previousSnapshotName) ? null : _volumeSnapshotRegistry.FindSnapshotByName(previousSnapshotName);
            if (previousSnapshot == null && !string.IsNullOrEmpty(previousSnapshotName))
            {
                _logger.Error("Could not find previous according to O3E snapshot '{0}' of current snapshot '{1}'", previousSnapshotName, Specification.Name);
            }
            return previousSnapshot;
        }

        private IList<IO3EVolumeSnapshot> FindNextSnapshots()
        {
            // Names the registry cannot resolve are logged and skipped, so the list can be shorter
            // than the stored names.
            var nextSnapshots = new List<IO3EVolumeSnapshot>();
            var snapshotsNames = Specification.ReplayLinkage.NextSnapshotNames;
            foreach (string snapshotName in snapshotsNames)
            {
                var nextSnapshot = _volumeSnapshotRegistry.FindSnapshotByName(snapshotName);
                if (nextSnapshot == null)
                {
                    _logger.Error("Could not find next snapshot '{0}' of current snapshot '{1}'", snapshotName, Specification.Name);
                    continue;
                }
                nextSnapshots.Add(nextSnapshot);
            }
            return nextSnapshots;
        }

        private CustomMetadataSpecification GetCustomMetadataSpecification()
        {
            CustomMetadataSpecification customMetadataSpecification;
            // A reclaimed weak reference causes a file read, and the result is cached weakly
            // again.
            if (_customMetadataSpecification.TryGetTarget(out customMetadataSpecification))
            {
                return customMetadataSpecification;
            }
            var metadataContainer = ReadMetadataContainer(false);
            customMetadataSpecification = metadataContainer.CustomMetadata;
            _customMetadataSpecification.SetTarget(customMetadataSpecification);
            return customMetadataSpecification;
        }

        private string GetUncommittedMarkerFullPath()
        {
            // All three marker paths sit in the directory that contains the snapshot data file.
            string parentDirectory = O3EPath.GetParent(_snapshotFile.FullPath);
            string uncommittedMarker = O3EPath.Combine(new string[]
            {
                parentDirectory,
                "condemned"
            });
            return uncommittedMarker;
        }

        private string GetHolisticMarkerFullPath()
        {
            string parentDirectory = O3EPath.GetParent(_snapshotFile.FullPath);
            string uncommittedMarker = O3EPath.Combine(new string[]
            {
                parentDirectory,
                "fine-and-shiny"
            });
            return uncommittedMarker;
        }

        private string GetNeedsTakingLinkageFromO3EMarkerFullPath()
        {
            string parentDirectory = O3EPath.GetParent(_snapshotFile.FullPath);
            string uncommittedMarker = O3EPath.Combine(new string[]
            {
                parentDirectory,
                "undecided"
            });
            return uncommittedMarker;
        }

        private object GetSpecificationLock()
        {
            // The constructor has already added this key, so the indexer finds it; the lock is
            // shared by every instance with the same identifier.
            return _perNameSpecificationLocks[SnapshotIdentifier.ToString()];
        }

        private O3EVolumeSnapshotMetadataContainer ReadMetadataContainer(bool updateInMemoryStructs)
        {
            // Only with updateInMemoryStructs does this replace the specification and both
            // headers, taking the header from the "header" key and deriving the light form from
            // it, then adding all three to the cache.
            var metadataContainer = _serializer.ReadDataContract();
            if (updateInMemoryStructs)
            {
                _specification = metadataContainer.Specification;
                _volumeImageHeader = (VolumeImageHeader)metadataContainer.CustomMetadata.CustomMetadata["header"];
                _volumeImageHeaderLight = new VolumeImageHeaderLight()
                {
                    DisplayName = _volumeImageHeader.DisplayName,
                    Name = _volumeImageHeader.Name,
                    ReplayInfo = _volumeImageHeader.ReplayInfo,
                    AgentId = _volumeImageHeader.Metadata.AgentId
                };
                if (LowLevelConfiguration.EnableMetadataCaching)
                {
                    MetadataCachingService.AddVolumeImageHeader(_volumeImageHeader);
                    MetadataCachingService.AddSpecification(_specification);
                    MetadataCachingService.AddVolumeImageHeaderLight(_volumeImageHeaderLight);
                }
            }
            return metadataContainer;
        }

        private void WriteMetadataContainer(O3EVolumeSnapshotMetadataContainer metadataContainer)
        {
            // The whole container is written, overwriting what the metadata file held before.
            _serializer.WriteDataContract(metadataContainer);
        }

        private void TellNextAndPreviousToTakeLinkageFromO3E()
        {
            // Uses the O3E neighbours, not the replay ones, because the data file linkage that
            // must be rebuilt is the O3E one.
            var nextSnapshot = NextSnapshotAccordingToO3E;
            var previousSnapshot = PreviousSnapshotAccordingToO3E;
            if (nextSnapshot != null)
            {
                ((IO3EVolumeSnapshotInternal)nextSnapshot).SetNeedsTakingLinkageFromO3E(true);
            }
            if (previousSnapshot != null)
            {
                ((IO3EVolumeSnapshotInternal)previousSnapshot).SetNeedsTakingLinkageFromO3E(true);
            }
        }

        private void LogLinkage(Action action, string actionName)
        {
            // Captures the data file linkage before and after the action for debug logging; a
            // failure is logged with a placeholder in place of the after-value and rethrown.
            var linkageBefore = SnapshotDataFile.GetLinkage();
            try
            {
                action();
                var linkageAfter = SnapshotDataFile.GetLinkage();
                _logger.Debug("Snapshot '{0}' has the following linkage before operation '{1}': '{2}'. After operation: '{3}'", Specification.Name, actionName, linkageBefore, linkageAfter);
            }
            catch
            {
                _logger.Debug("Snapshot '{0}' has the following linkage before operation '{1}': '{2}'. After operation: '{3}'", Specification.Name, actionName, linkageBefore, "<Set new linkage failed>");
                throw;
            }
        }
    }
}
