using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// What every Phantom snapshot builder shares: the snapshot directory of the relations info with its "in progress"
    /// marker, the "{name}-snapshot" data file on the storage server (opened as an incremental or a fully populated
    /// image, partial when a related snapshot is absent) and the "{name}-metadata" file, the specification with its
    /// Core and O3E linkage, custom metadata, commit (metadata written, snapshot registered and linked to its previous
    /// and rolled-back snapshots, "fine-and-shiny" marker) and the cleanup of a snapshot that was never committed.
    /// </summary>
    internal abstract class O3EVolumeSnapshotBuilderBase : IO3EVolumeSnapshotBuilderBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const ulong BitmapBlockSize = 8192ul;

        private readonly O3EVolumeSnapshotMetadataContainer _metadataContainer = new O3EVolumeSnapshotMetadataContainer();
        private readonly IO3EVolumeSnapshotRegistryInternal _volumeSnapshotRegistry;
        private readonly IO3EDeviceInternal _device;
        private readonly O3EVolumeSnapshotRelationsInfo _relationsInfo;
        private readonly SnapshotIdentifier _snapshotIdentifier;
        private readonly IO3EDirectory _parentDirectory;
        private readonly bool _dataWrittenByStorageServer;
        private readonly O3ESnapshotFileOpenInfo _snapshotFileOpenInfo;
        private readonly object _snapshotFileLock = new object();

        private IO3ESnapshotDataFile _snapshotFile;
        private IO3EDataFile _metadataFile;
        private bool _committed;
        private bool _disposed;

        /// <param name="dataWrittenByStorageServer">
        /// The data file is filled by a storage server (direct replication) rather than through this builder, and the
        /// scid it ends up with is given to the builder (<see cref="SnapshotFileOpenInfo"/>) before commit.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "The markers and origin of derived builders are constants")]
        protected O3EVolumeSnapshotBuilderBase(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, O3EVolumeSnapshotRelationsInfo relationsInfo, IO3EDeviceInternal device, ulong totalCapacityInBytes, string encryptionKeyId, O3EVersionInfo versionInfo, bool dataWrittenByStorageServer)
        {
            if (relationsInfo == null)
                throw new ArgumentNullException("relationsInfo");

            _volumeSnapshotRegistry = volumeSnapshotRegistry;
            _device = device;
            _relationsInfo = relationsInfo;
            _snapshotIdentifier = relationsInfo.SnapshotIdentifier;
            _parentDirectory = relationsInfo.SnapshotDirectory;
            _dataWrittenByStorageServer = dataWrittenByStorageServer;

            // Capacity is rounded up to whole 8192-byte blocks: 10000 bytes give 16384.
            ulong capacity = (ulong)Math.Ceiling((double)totalCapacityInBytes / BitmapBlockSize) * BitmapBlockSize;
            string snapshotName = _snapshotIdentifier.ToString();

            var specification = new O3EVolumeSnapshotSpecification
            {
                Name = snapshotName,
                Number = volumeSnapshotRegistry.CalculateVolumeSpecificationHash(snapshotName),
                Capacity = capacity,
                EncryptionKeyId = encryptionKeyId,
                IsEncrypted = !string.IsNullOrEmpty(encryptionKeyId),
                VersionInfo = versionInfo,
                Origin = SnapshotOrigin,
                Incremental = relationsInfo.Incremental,
                IncompleteInfo = relationsInfo.IncompleteInfo ?? new O3EVolumeSnapshotIncompleteInfo()
            };
            if (relationsInfo.PreviousSnapshotNameAccordingToReplay != null)
            {
                specification.ReplayLinkage.PreviousSnapshotName = relationsInfo.PreviousSnapshotNameAccordingToReplay.ToString();
                specification.ReplayLinkage.PreviousSnapshotNumber = volumeSnapshotRegistry.CalculateVolumeSpecificationHash(specification.ReplayLinkage.PreviousSnapshotName);
            }
            if (relationsInfo.PreviousSnapshotNameAccordingToO3E != null)
            {
                specification.O3ELinkage.PreviousSnapshotName = relationsInfo.PreviousSnapshotNameAccordingToO3E.ToString();
            }
            _metadataContainer.Specification = specification;
            _metadataContainer.CustomMetadata = new CustomMetadataSpecification();

            _snapshotFileOpenInfo = new O3ESnapshotFileOpenInfo
            {
                VolumeId = _snapshotIdentifier.VolumeDriverId,
                ImageType = specification.Incremental ? StorageImageType.IncrimentalImage : StorageImageType.FullyPopulatedImage,
                Size = capacity,
                BlockSize = (uint)(specification.IsEncrypted ? O3EConstants.BlockSize : 8192),
                Partial = specification.IncompleteInfo.Incomplete,
                CreateAfterRollback = relationsInfo.RolledBackSnapshotNameAccordingToO3E != null,
                RollbackImageScid = relationsInfo.RolledBackSnapshotScid
            };

            CreateProgressMarker();
            _metadataFile = CreateMetadataFile(snapshotName);
            OnVolumeSnapshotCreationStateChanged(CreationState);
        }

        protected abstract O3EVolumeSnapshotOrigin SnapshotOrigin { get; }

        protected virtual O3EVolumeSnapshotCreationState CreationState
        {
            get { return O3EVolumeSnapshotCreationState.Individual; }
        }

        protected virtual string CreationOfSnapshotIsInProgressMarkerName
        {
            get { return "fetus"; }
        }

        /// <summary>Marks the blocks written in the individual bitmap; builders that write no blocks have none.</summary>
        protected virtual IBitmapWriter IndividualBitmapWriter
        {
            get { return null; }
        }

        protected O3EVolumeSnapshotSpecification Specification
        {
            get { return _metadataContainer.Specification; }
        }

        protected IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry
        {
            get { return _volumeSnapshotRegistry; }
        }

        protected IO3EDeviceInternal Device
        {
            get { return _device; }
        }

        protected Replay.Common.O3E.Phantom.Contracts.Diagnostic.IO3EDiagnosticsMessageProcessor DiagnosticsMessageProcessor
        {
            get { return _device.DiagnosticsMessageProcessor; }
        }

        protected O3EVolumeSnapshotRelationsInfo RelationsInfo
        {
            get { return _relationsInfo; }
        }

        /// <summary>How the snapshot data file is opened on the storage server; its Scid may be set before commit.</summary>
        protected O3ESnapshotFileOpenInfo SnapshotFileOpenInfo
        {
            get { return _snapshotFileOpenInfo; }
        }

        /// <summary>The snapshot data file, created on first use.</summary>
        protected IO3EDataFile SnapshotDataFile
        {
            get { return (IO3EDataFile)GetOrCreateSnapshotFile(); }
        }

        protected string SnapshotFileFullPath
        {
            get { return GetOrCreateSnapshotFile().FullPath; }
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            // Writing an existing name replaces its value.
            _metadataContainer.CustomMetadata.CustomMetadata[name] = value;
        }

        public T ReadCustomMetadata<T>(string name)
        {
            return _metadataContainer.CustomMetadata.CustomMetadata.ContainsKey(name) ? (T)_metadataContainer.CustomMetadata.CustomMetadata[name] : default(T);
        }

        /// <summary>
        /// This may be only called once.
        /// </summary>
        public IO3EVolumeSnapshot Commit(CancellationToken cancellationToken)
        {
            using (NDC.Push("Committing volume snapshot '{0}'", Specification.Name))
            {
                FinalizeSnapshotContentCreation(cancellationToken);
                return CreateSnapshotAndAddToStorage();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates the data file "{snapshotName}-{suffix}" on the storage server with the open info given and wraps it.
        /// An earlier file of that name (a leftover of a failed attempt) is deleted first.
        /// </summary>
        protected virtual IO3ESnapshotDataFile CreateSnapshotDataFile(IO3EDirectory parentDirectory, O3ESnapshotFileOpenInfo openInfo, string snapshotName, string specificationSuffix)
        {
            string fileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotName, specificationSuffix);
            var leftover = parentDirectory.FindFile(fileName, true, false);
            if (leftover != null && leftover.Exists)
            {
                leftover.Delete();
            }
            var snapshotFile = parentDirectory.CreateSnapshotFile(fileName, openInfo);
            var description = parentDirectory.FindFile(fileName, true, true);
            var result = new O3ESnapshotDataFile(description, snapshotFile, openInfo, _volumeSnapshotRegistry.LowLevelConfiguration);
            // The open info starts without a scid; the scid the new file was given is kept in it.
            result.UpdateOpenInfo(info =>
            {
                info.Scid = snapshotFile.Scid;
                return info;
            });
            return result;
        }

        // called at the beginning of FinalizeSnapshotContentCreation
        protected virtual void FlushWrites()
        {
        }

        protected abstract IBitmap GetIndividualBitmap();

        /// <summary>
        /// Writes the bitmaps and the final specification (size, times, scid) into the metadata file.
        /// </summary>
        protected virtual void FinalizeSnapshotContentCreation(CancellationToken cancellationToken)
        {
            FlushWrites();
            cancellationToken.ThrowIfCancellationRequested();

            IBitmap individualBitmap = GetIndividualBitmap() ?? new SparseBitmap(Specification.Capacity / BitmapBlockSize);
            using (var memoryStream = new MemoryStream())
            {
                individualBitmap.Save(memoryStream);
                _metadataContainer.IndividualBitmap = memoryStream.ToArray();
            }

            // The cumulative bitmap of an incremental snapshot starts from the one of its previous snapshot.
            ulong count = Specification.Capacity / BitmapBlockSize;
            var cumulativeBitmap = new SparseBitmap(count);
            var previousSnapshot = FindSnapshot(_relationsInfo.PreviousSnapshotNameAccordingToReplay) as IO3EVolumeSnapshotInternal;
            if (Specification.Incremental && previousSnapshot != null)
            {
                cumulativeBitmap.Merge(previousSnapshot.GetCumulativeBitmap(), count);
            }
            cumulativeBitmap.Merge(individualBitmap, count);
            using (var memoryStream = new MemoryStream())
            {
                cumulativeBitmap.Save(memoryStream);
                _metadataContainer.CumulativeBitmap = memoryStream.ToArray();
            }

            Specification.Size = individualBitmap.CountSetBits() * BitmapBlockSize;
            Specification.Scid = _dataWrittenByStorageServer && _snapshotFileOpenInfo.Scid != 0 ? _snapshotFileOpenInfo.Scid : GetOrCreateSnapshotFile().DataFileScid;
            InitializeCreationTimeValue();

            _logger.Trace("Writing whole metadata to file");
            new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(_metadataFile).WriteDataContract(_metadataContainer);
        }

        protected virtual void InitializeCreationTimeValue()
        {
            DateTime dateTime = DateTime.UtcNow;
            Specification.Created = dateTime;
            Specification.Modified = dateTime;
        }

        /// <summary>
        /// Registers the snapshot and links it: to its previous snapshot by the Core's chain and by the server's, or to
        /// itself as base when it has no previous one on the server.
        /// </summary>
        protected virtual IO3EVolumeSnapshot CreateSnapshotAndAddToStorage()
        {
            var snapshot = new O3EVolumeSnapshot(GetOrCreateSnapshotFile(), _metadataFile, _volumeSnapshotRegistry, _snapshotIdentifier, Specification);
            _volumeSnapshotRegistry.AddSnapshot(snapshot);

            var previousReplay = FindSnapshot(_relationsInfo.PreviousSnapshotNameAccordingToReplay) as IO3EVolumeSnapshotInternal;
            var previousO3E = FindSnapshot(_relationsInfo.PreviousSnapshotNameAccordingToO3E) as IO3EVolumeSnapshotInternal;
            if (previousO3E != null)
            {
                if (previousReplay != null && ReferenceEquals(previousReplay, previousO3E))
                {
                    previousO3E.AddNextSnapshotAccordingToReplayAndSetNextSnapshotAccordingToO3E(snapshot, true);
                }
                else
                {
                    previousO3E.SetNextSnapshotAccordingToO3E(snapshot, true);
                    if (previousReplay != null)
                    {
                        previousReplay.AddNextSnapshotAccordingToReplay(snapshot);
                    }
                }
                snapshot.SetPreviousSnapshotAccordingToO3E(previousO3E, true);
            }
            else
            {
                if (previousReplay != null)
                {
                    previousReplay.AddNextSnapshotAccordingToReplay(snapshot);
                }
                snapshot.SetBaseToSelfInO3E();
            }

            // The progress marker goes only once the snapshot is registered, so a directory that still has it belongs
            // to a creation that never got here.
            DeleteMarker(CreationOfSnapshotIsInProgressMarkerName);
            string completionMarker = Specification.IncompleteInfo.IncompleteCreatedAfterRollback ? "handicapped" : "fine-and-shiny";
            if (!_parentDirectory.ContainsFile(completionMarker))
            {
                using (_parentDirectory.CreateFile(completionMarker))
                {
                }
            }
            _committed = true;
            OnVolumeSnapshotCreationStateChanged(Specification.IncompleteInfo.IncompleteCreatedAfterRollback ? O3EVolumeSnapshotCreationState.InProgressRolledBack : O3EVolumeSnapshotCreationState.Completed);
            _logger.Info("New O3E volume snapshot '{0}' has been successfully created", Specification.Name);
            return snapshot;
        }

        /// <summary>
        /// A snapshot that was never committed leaves no files: its data file, metadata file and markers are deleted
        /// and its creation is reported failed. Deletion errors are logged, not thrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (!_committed)
                {
                    try
                    {
                        lock (_snapshotFileLock)
                        {
                            if (_snapshotFile != null)
                            {
                                _snapshotFile.Delete();
                                _snapshotFile = null;
                            }
                        }
                        if (_metadataFile != null)
                        {
                            _metadataFile.Delete();
                            _metadataFile = null;
                        }
                        DeleteMarker(CreationOfSnapshotIsInProgressMarkerName);
                        if (_parentDirectory.IsEmpty())
                        {
                            _parentDirectory.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Failed to delete some leftover snapshot files. They will be deleted during next repository maintaining");
                    }
                    OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationState.Failure);
                }
            }
        }

        private IO3ESnapshotDataFile GetOrCreateSnapshotFile()
        {
            lock (_snapshotFileLock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                if (_snapshotFile == null)
                {
                    _snapshotFile = CreateSnapshotDataFile(_parentDirectory, _snapshotFileOpenInfo, Specification.Name, "snapshot");
                }
                return _snapshotFile;
            }
        }

        private IO3EDataFile CreateMetadataFile(string snapshotName)
        {
            string fileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", snapshotName, "metadata");
            var leftover = _parentDirectory.FindFile(fileName, true, false);
            if (leftover != null && leftover.Exists)
            {
                leftover.Delete();
            }
            using (_parentDirectory.CreateFile(fileName))
            {
            }
            return new O3EDataFile(_parentDirectory.FindFile(fileName, true, true), O3EContentType.VolumeSnapshotMetadata, _volumeSnapshotRegistry.LowLevelConfiguration);
        }

        private IO3EVolumeSnapshot FindSnapshot(SnapshotIdentifier identifier)
        {
            return identifier == null ? null : _volumeSnapshotRegistry.FindSnapshotByIdentifier(identifier);
        }

        private void CreateProgressMarker()
        {
            if (!_parentDirectory.ContainsFile(CreationOfSnapshotIsInProgressMarkerName))
            {
                using (_parentDirectory.CreateFile(CreationOfSnapshotIsInProgressMarkerName))
                {
                }
            }
        }

        private void DeleteMarker(string name)
        {
            if (_parentDirectory.ContainsFile(name))
            {
                _parentDirectory.FindFile(name, false, true).Delete();
            }
        }

        private void OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationState state)
        {
            _volumeSnapshotRegistry.OnVolumeSnapshotCreationStateChanged(new O3EVolumeSnapshotCreationStateChangedEventArgs(_snapshotIdentifier, state));
        }
    }
}
