/*
 * Keeps an in-memory index of the repository's volume snapshots in two views, which
 * AddSnapshotInternal and RemoveSnapshotInternal update together: a nested map of agent, volume
 * and epoch, and a case-insensitive map by snapshot name. The constructor opens the storage groups
 * and devices through the session, and Load fills the index from the snapshot directories found on
 * them. Agent metadata, Core info and markers are small files on the default device, read and
 * written through a data-contract serializer. _storageLock serializes their read-modify-write
 * steps and the swapping of storage. Storage can be dropped and reopened with a new session while
 * the loaded snapshots stay in memory.
 */
namespace Replay.Core.Implementation.O3E
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Contracts;
    using Replay.Common.O3E.Contracts;
    using Replay.Common.O3E.Contracts.Storage;
    using Replay.Common.O3E.Implementation;
    using Replay.Common.O3E.Implementation.Internal;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.O3E;
    using Replay.Core.Contracts.O3E.MetadataCaching;
    using Replay.Core.Contracts.O3E.SnapshotMetadata;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
    using Replay.Logging;

    /// <summary>
    /// The snapshots of one repository of one Core, by agent, volume and epoch and by name, with the storage groups
    /// and devices they live on, the clones of snapshot files, and the repository-wide files beside them (Core
    /// security, agent metadata, markers, usage log). The default device keeps plain snapshots, the encrypted device
    /// (when the repository has one) the snapshots of agents that encrypt.
    /// </summary>
    internal class O3EVolumeSnapshotRegistry : IO3EVolumeSnapshotRegistryInternal, IDisposable
    {
        private const string CoreSecurityInfoFileName = "O3ERepositoryCoreSecurityInfo";
        private const string CoreInfoFileName = "O3ERepositoryCoreInfo";
        private const string UsageLogFileName = "RepositoryUsage.log";
        private const string AgentRelocationMarkerSuffix = ".relocation";

        /// <summary>Snapshot files that are cloned at once.</summary>
        private const uint MaxConcurrentClones = 4;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _storageLock = new object();
        private readonly IO3ERepository _repository;
        private readonly Guid _coreId;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly bool _createStorageGroups;
        private readonly bool _loadLight;

        /// <summary>
        /// Agent id, then volume driver id, then epoch, to snapshot. Inner maps are created on
        /// demand by GetAgentVolumeSnapshotsStorage and are not removed when they become empty, so
        /// an agent can be present with no snapshots.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>> _snapshots =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>>();
        /// <summary>
        /// The same snapshots keyed by Specification.Name, ignoring case, so "ABC" and "abc" are
        /// one entry; SnapshotCount and SnapshotsSize are taken from this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, IO3EVolumeSnapshotInternal> _snapshotsByName =
            new ConcurrentDictionary<string, IO3EVolumeSnapshotInternal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaced only under _storageLock, by ReInitializeWithoutReloadingSnapshots.
        /// </summary>
        private IO3ESession _session;
        private bool _disposed;

        public O3EVolumeSnapshotRegistry(
            IO3ESession session,
            IO3ERepository repository,
            Guid coreId,
            IEncryptionKeyService encryptionKeyService,
            IAgentsProvider agentsProvider,
            IO3EMetadataCachingService metadataCachingService,
            bool createStorageGroups,
            bool loadLight)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            _session = session;
            _repository = repository;
            _coreId = coreId;
            _encryptionKeyService = encryptionKeyService;
            _agentsProvider = agentsProvider;
            O3EMetadataCachingService = metadataCachingService;
            _createStorageGroups = createStorageGroups;
            _loadLight = loadLight;
            // RepositoryId must be set before OpenStorage, which builds the snapshots directory
            // path from it.
            RepositoryId = O3ERepositoryId.Build(coreId, repository.Id);
            // A repository without low-level settings gets the defaults of a new
            // O3ELowLevelConfiguration.
            LowLevelConfiguration = repository.Configuration.LowLevelConfiguration ?? new O3ELowLevelConfiguration();
            OpenStorage();
            // The clones factory is given this registry only after the storage is open.
            SnapshotClonesFactory = new O3ESnapshotClonesFactory(this, MaxConcurrentClones);
        }

        #region IO3EVolumeSnapshotRegistry

        public O3ERepositoryId RepositoryId { get; }

        private string RepositoryName
        {
            get { return _repository.Name; }
        }

        public ulong SnapshotCount
        {
            get { return (ulong)_snapshotsByName.Count; }
        }

        public ulong SnapshotsSize
        {
            // Sums TotalSnapshotSize over the by-name map; with no snapshots the result is 0.
            get { return _snapshotsByName.Values.Aggregate(0UL, (sum, x) => sum + x.TotalSnapshotSize); }
        }

        /// <summary>
        /// Loads the snapshots that the devices hold: each snapshot directory gives its data file, its metadata file
        /// and, when there is one, its writable file.
        /// </summary>
        public void Load(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            CheckDisposed();
            // Both maps are cleared first, so a reload replaces the index rather than merging into
            // it.
            DropVolumeSnapshotsCache();
            // The encrypted device is scanned only when the repository path names one.
            var devices = EncryptedDevice != null ? new[] { DefaultDevice, EncryptedDevice } : new[] { DefaultDevice };
            // Materialized so that its count can serve as the progress total.
            var descriptions = new O3EVolumeSnapshotDescriptionsLoaderFromRepository(RepositoryId, devices).Load().ToList();
            ulong done = 0;
            foreach (var description in descriptions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var identifier = new SnapshotIdentifier(description.AgentId, description.DriverVolumeId, description.Epoch);
                // The device is chosen per agent: the encrypted one when that agent has a
                // directory there, the default one otherwise.
                var device = (IO3EDeviceInternal)GetAgentRelatedDevice(description.AgentId);
                var directoryPath = O3EPath.BuildVolumeSnapshotDirectoryPath(device, RepositoryId, identifier.AgentId, identifier.VolumeDriverId, identifier.EpochNumber);
                var directory = device.OpenDirectory(directoryPath, false, true);
                var name = identifier.ToString();
                var snapshotFile = directory.FindFile(string.Format(CultureInfo.InvariantCulture, "{0}-{1}", name, "snapshot"), true, false);
                var metadataFile = directory.FindFile(string.Format(CultureInfo.InvariantCulture, "{0}-{1}", name, "metadata"), true, false);
                // A description without both files is skipped and does not advance the count, so
                // with 3 descriptions and one skipped the last progress call reports 2 of 3.
                if (snapshotFile == null || metadataFile == null)
                {
                    _logger.Warn("Snapshot '{0}' has no data or metadata file and is not loaded", name);
                    continue;
                }

                // The writable file is optional and may be null.
                var writableFile = directory.FindFile(string.Format(CultureInfo.InvariantCulture, "{0}-{1}", name, "writable"), false, false);
                var snapshot = new O3EVolumeSnapshot(
                    new O3EDataFile(snapshotFile, O3EContentType.AbsoluteDataSnapshot, LowLevelConfiguration),
                    new O3EDataFile(metadataFile, O3EContentType.VolumeSnapshotMetadata, LowLevelConfiguration),
                    writableFile,
                    this,
                    identifier);
                AddSnapshotInternal(identifier.AgentId, identifier.VolumeDriverId, identifier.EpochNumber, snapshot);
                progressCallback?.Invoke(++done, (ulong)descriptions.Count);
            }

            _logger.Info("'{0}' snapshots of repository '{1}' are loaded", _snapshotsByName.Count, RepositoryName);
        }

        public IEnumerable<Guid> GetStoredAgents()
        {
            // Agents whose volume maps are all empty, as lookups and removals leave them, are not
            // reported.
            return _snapshots.Where(x => x.Value.Values.Any(v => v.Count != 0)).Select(x => x.Key).ToList();
        }

        public IDictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>> GetAgentSnapshots(Guid agentId)
        {
            ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>> volumes;
            if (!_snapshots.TryGetValue(agentId, out volumes))
            {
                return new Dictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>>();
            }

            // Builds new dictionaries from the current contents, so later changes to the registry
            // do not show in them; the snapshot objects themselves are shared.
            return volumes.ToDictionary(
                x => x.Key,
                x => (IDictionary<uint, IO3EVolumeSnapshot>)x.Value.ToDictionary(y => y.Key, y => (IO3EVolumeSnapshot)y.Value));
        }

        public IO3EVolumeSnapshot FindSnapshotByName(string snapshotName)
        {
            IO3EVolumeSnapshotInternal snapshot;
            // A null or empty name returns null without a lookup, since ConcurrentDictionary
            // throws on a null key.
            return !string.IsNullOrEmpty(snapshotName) && _snapshotsByName.TryGetValue(snapshotName, out snapshot) ? snapshot : null;
        }

        public IO3EVolumeSnapshot FindSnapshotByAgentIdDriverIdEpoch(Guid agentId, Guid driverVolumeId, uint epoch)
        {
            IO3EVolumeSnapshotInternal snapshot;
            // Goes through GetAgentVolumeSnapshotsStorage, so looking up an unknown agent or
            // volume adds empty maps for it.
            return GetAgentVolumeSnapshotsStorage(agentId, driverVolumeId).TryGetValue(epoch, out snapshot) ? snapshot : null;
        }

        public O3EVersionInfo GetSnapshotVersionInfo(string snapshotName)
        {
            var snapshot = FindSnapshotByName(snapshotName);
            return snapshot == null ? null : snapshot.Specification.VersionInfo;
        }

        public T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            var specification = ReadDataContract<CustomMetadataSpecification>(DefaultDevice, O3EPath.BuildAgentMetadataFilePath(DefaultDevice, RepositoryId, agentId));
            object value;
            // Returns default(T) when the file is missing, the name is absent or the stored value
            // is not a T; an int that is stored and then read as long gives 0.
            return specification != null && specification.CustomMetadata.TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }

        public void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            var path = O3EPath.BuildAgentMetadataFilePath(DefaultDevice, RepositoryId, agentId);
            // The lock makes the read, change and write one step for callers of this registry, so
            // two concurrent writes to different names both survive.
            lock (_storageLock)
            {
                var specification = ReadDataContract<CustomMetadataSpecification>(DefaultDevice, path) ?? new CustomMetadataSpecification();
                specification.CustomMetadata[name] = value;
                WriteDataContract(DefaultDevice, path, specification);
            }
        }

        public O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo()
        {
            // Null when the file has never been written, since ReadDataContract returns null for a
            // missing file.
            return ReadDataContract<O3ERepositoryCoreSecurityInfo>(DefaultDevice, BuildCoreFilePath(CoreSecurityInfoFileName));
        }

        public void WriteCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo)
        {
            WriteDataContract(DefaultDevice, BuildCoreFilePath(CoreSecurityInfoFileName), securityInfo);
        }

        public void WriteCoreInfo(O3ERepositoryCoreInfo coreInfo)
        {
            WriteDataContract(DefaultDevice, BuildCoreFilePath(CoreInfoFileName), coreInfo);
        }

        public void WriteRepositoryAgentInfo(O3ERepositoryStoredAgentInfo agentInfo)
        {
            WriteDataContract(DefaultDevice, O3EPath.BuildAgentInfoFilePath(DefaultDevice, RepositoryId, agentInfo.Id), agentInfo);
        }

        public void CleanUpRepositoryAgentInfo(Guid agentId)
        {
            DeleteFileIfExists(DefaultDevice, O3EPath.BuildAgentInfoFilePath(DefaultDevice, RepositoryId, agentId));
        }

        /// <summary>Appends a line to the repository's usage log, which tells which Cores mounted and left it.</summary>
        public void AppendRepositoryUsageLog(string message)
        {
            // The log lives in the repository's snapshots directory on the default device.
            var path = O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), UsageLogFileName);
            lock (_storageLock)
            {
                // The file is created empty on first use.
                var file = CreateOrOpenDataFile(DefaultDevice, path, O3EContentType.SequentialData);
                byte[] existing;
                using (var reader = file.StartReading())
                {
                    existing = new byte[file.DataSize];
                    if (existing.Length != 0)
                    {
                        using (var existingBuffer = new AdHocBuffer<byte>(existing))
                        {
                            reader.Read(existingBuffer, 0, (ulong)existing.Length);
                        }
                    }
                }

                // The message is written as UTF-8 with the platform newline added.
                var line = Encoding.UTF8.GetBytes(message + Environment.NewLine);
                using (var writer = file.StartWriting())
                {
                    using (var lineBuffer = new AdHocBuffer<byte>(line))
                    {
                        // Writing at an offset equal to the existing length appends: a 10-byte log
                        // and a 6-byte line fill bytes 10 to 15.
                        writer.Write(lineBuffer, (ulong)existing.Length, (ulong)line.Length);
                    }
                    writer.Flush();
                }
            }
        }

        public void CreateRepositoryOnlineMarkerFile()
        {
            CreateEmptyFile(DefaultDevice, O3EPath.BuildRepositoryOnlineMarkerPath(DefaultDevice, RepositoryId));
        }

        public void DeleteRepositoryOnlineMarkerFile()
        {
            DeleteFileIfExists(DefaultDevice, O3EPath.BuildRepositoryOnlineMarkerPath(DefaultDevice, RepositoryId));
        }

        public void CreateAgentRelocationInProgressMarkerFile(Guid agentId)
        {
            // The marker is an empty file named by the agent id plus ".relocation", inside the
            // snapshots directory.
            CreateEmptyFile(DefaultDevice, BuildAgentMarkerPath(agentId, AgentRelocationMarkerSuffix));
        }

        public void DeleteAgentRelocationInProgressMarkerFile(Guid agentId)
        {
            DeleteFileIfExists(DefaultDevice, BuildAgentMarkerPath(agentId, AgentRelocationMarkerSuffix));
        }

        /// <summary>Whether the snapshot is loaded and complete.</summary>
        public bool IsSnapshotComplete(SnapshotIdentifier snapshotIdentifier)
        {
            // A miss returns false; the lookup may still add empty maps for the agent and volume.
            var snapshot = (IO3EVolumeSnapshotInternal)FindSnapshotByAgentIdDriverIdEpoch(snapshotIdentifier.AgentId, snapshotIdentifier.VolumeDriverId, snapshotIdentifier.EpochNumber);
            return snapshot != null && !snapshot.Incomplete;
        }

        /// <summary>Checks every snapshot; the first failure is thrown. Progress counts the snapshots checked.</summary>
        public void VerifyIntegrity(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            // onFailure is null, so VerifyEach logs the first error and rethrows it; Wait is given
            // the token, so cancellation ends the wait with OperationCanceledException.
            VerifyEach(cancellationToken, progressCallback, x => x.StartIntegrityVerification(cancellationToken, null).Wait(cancellationToken), null);
        }

        public void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            // Same flow as VerifyIntegrity, running the data read check on each snapshot instead.
            VerifyEach(cancellationToken, progressCallback, x => x.StartDataReadVerification(cancellationToken, null).Wait(cancellationToken), null);
        }

        public void DeleteAllSnapshots()
        {
            // Works on a copy of the values; afterwards both maps are cleared, whether or not each
            // Delete removed its own entry.
            foreach (var snapshot in _snapshotsByName.Values.ToList())
            {
                snapshot.Delete();
            }

            DropVolumeSnapshotsCache();
        }

        public void DeleteContainers(O3ERepositoryId repositoryId)
        {
            // Uses the id passed in, not RepositoryId, and skips any device where the directory is
            // missing.
            foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
            {
                var path = O3EPath.BuildSnapshotsDirectoryPath(device, repositoryId);
                if (device.DirectoryExists(path))
                {
                    device.OpenDirectory(path, false, false).Delete();
                }
            }
        }

        #endregion

        #region IO3EVolumeSnapshotRegistryInternal

        public O3ELowLevelConfiguration LowLevelConfiguration { get; }

        public IO3EMetadataCachingService O3EMetadataCachingService { get; }

        public IO3ESnapshotClonesFactory SnapshotClonesFactory { get; }

        public IO3EStorageGroupInternal DefaultStorageGroup { get; private set; }

        public IO3EStorageGroupInternal EncryptedStorageGroup { get; private set; }

        public IO3EDeviceInternal DefaultDevice { get; private set; }

        /// <summary>
        /// Set by OpenStorage and set to null by DisposeStorage; it stays null when the repository
        /// path has no encrypted part.
        /// </summary>
        public IO3EDeviceInternal EncryptedDevice { get; private set; }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        public IO3EDataFile CreateOrOpenDataFile(IO3EDeviceInternal device, string fullPath, O3EContentType contentType)
        {
            // The parent directory is created when it is missing.
            var directory = device.OpenDirectory(O3EPath.GetParent(fullPath), makeIfNotExist: true, visibleSubdirectoriesOnly: true);
            var name = O3EPath.GetNameFromFullPath(fullPath);
            if (!directory.ContainsFile(name))
            {
                // The new file is disposed at once; only its existence is needed before FindFile.
                using (directory.CreateFile(name))
                {
                }
            }

            var fileDescription = directory.FindFile(name, false, true);
            return new O3EDataFile(fileDescription, contentType, LowLevelConfiguration);
        }

        /// <summary>
        /// An incomplete snapshot whose previous snapshot is complete takes over from it; totalWorkCallback gets the
        /// number of incomplete snapshots first, progressCallback is called once for each.
        /// </summary>
        public void FixIncompleteSnapshots(Action<uint> totalWorkCallback, Action progressCallback)
        {
            // Taken as a list first, so the total passed to totalWorkCallback is fixed before any
            // snapshot changes.
            var incomplete = _snapshotsByName.Values.Where(x => x.Incomplete).ToList();
            totalWorkCallback?.Invoke((uint)incomplete.Count);
            foreach (var snapshot in incomplete)
            {
                var previous = (IO3EVolumeSnapshotInternal)snapshot.PreviousSnapshot;
                // A snapshot with no previous snapshot, or with an incomplete one, stays
                // incomplete but still counts toward progress.
                if (previous != null && !previous.Incomplete)
                {
                    snapshot.MakeCompletedFromParentSnapshot(previous);
                }

                progressCallback?.Invoke();
            }
        }

        public void DeleteAllSnapshotClonesForAgent(Guid agentId)
        {
            foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
            {
                // Removes the agent's clone directory on each device that has one.
                var path = O3EPath.BuildSnapshotBlanksDirectoryPath(device, RepositoryId, agentId);
                if (device.DirectoryExists(path))
                {
                    device.OpenDirectory(path, false, false).Delete();
                }
            }
        }

        /// <summary>
        /// Encrypts with the key when one is given; compresses when the repository does, or always when encrypting
        /// and the configuration forces it.
        /// </summary>
        public O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId, IO3EDevice device, bool loadKeys = true)
        {
            var encrypt = !string.IsNullOrEmpty(keyId);
            return new O3ERecordProcessingPipelineParameters
            {
                Encrypt = encrypt,
                EncryptionKeyId = keyId,
                Compress = _repository.EnableCompression || (encrypt && LowLevelConfiguration.ForceCompressionWhenEncryptionIsEnabled),
                MaxThreads = LowLevelConfiguration.DataProcessingPipelineMaxThreads,
                SequentialReadWrite = false,
                Device = device
            };
        }

        /// <summary>The encrypted device for an agent whose snapshots are there, the default device otherwise.</summary>
        public IO3EDevice GetAgentRelatedDevice(Guid agentId)
        {
            // The choice depends on whether the agent's directory exists under the snapshots
            // directory of the encrypted device, so an agent with nothing stored there gets the
            // default device.
            if (EncryptedDevice != null
                && EncryptedDevice.DirectoryExists(O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(EncryptedDevice, RepositoryId), agentId.ToString())))
            {
                return EncryptedDevice;
            }

            return DefaultDevice;
        }

        /// <summary>A stable 64-bit number of a snapshot name: the first 8 bytes of its SHA-1.</summary>
        public ulong CalculateVolumeSpecificationHash(string uniqueIdentifier)
        {
            using (var sha1 = SHA1.Create())
            {
                // Null is hashed as the empty string, so null and "" give the same number.
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(uniqueIdentifier ?? string.Empty));
                // BitConverter reads the bytes in the machine's byte order, so the number matches
                // only between machines of the same endianness.
                return BitConverter.ToUInt64(hash, 0);
            }
        }

        public void DropUnderlyingStuffWithoutUnloadingSnapshots()
        {
            // The lock keeps this from interleaving with a reopen or with the read-modify-write
            // methods; the snapshot maps are left untouched.
            lock (_storageLock)
            {
                DisposeStorage();
            }
        }

        public void ReInitializeWithoutReloadingSnapshots(IO3ESession session)
        {
            lock (_storageLock)
            {
                // The old devices and groups are disposed before the new session opens fresh ones,
                // all under the lock, so other lock holders never see a mix of old and new.
                DisposeStorage();
                _session = session;
                OpenStorage();
            }
        }

        public void DropVolumeSnapshotsCache()
        {
            // Not under the lock; the two maps are cleared one after the other.
            _snapshots.Clear();
            _snapshotsByName.Clear();
        }

        public void AddSnapshot(IO3EVolumeSnapshot snapshot)
        {
            var internalSnapshot = (IO3EVolumeSnapshotInternal)snapshot;
            var identifier = internalSnapshot.SnapshotIdentifier;
            AddSnapshotInternal(identifier.AgentId, identifier.VolumeDriverId, identifier.EpochNumber, internalSnapshot);
        }

        public void DeleteSnapshot(IO3EVolumeSnapshot snapshot, VolumeImageHeader volumeImageHeader, VolumeImageHeaderLight volumeImageHeaderLight)
        {
            // The snapshot is removed from the index first, and the metadata cache is told
            // afterwards.
            RemoveSnapshotInternal((IO3EVolumeSnapshotInternal)snapshot);
            O3EMetadataCachingService.OnVolumeSnapshotDeleted(snapshot.Specification, volumeImageHeader, volumeImageHeaderLight);
        }

        public IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromCache()
        {
            // Collects the cached descriptions from each device that is open.
            return new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null).SelectMany(x => O3EMetadataCachingService.GetSnapshotDescriptions(x)).ToList();
        }

        /// <summary>The snapshots the devices hold, by their directories and markers.</summary>
        public IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromO3E()
        {
            var devices = EncryptedDevice != null ? new[] { DefaultDevice, EncryptedDevice } : new[] { DefaultDevice };
            return new O3EVolumeSnapshotDescriptionsLoaderFromRepository(RepositoryId, devices).Load().ToList();
        }

        public void OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationStateChangedEventArgs eventArgs)
        {
            var agentId = eventArgs.AgentId;
            var volumeId = eventArgs.VolumeDriverId;
            var epoch = eventArgs.EpochNumber;
            // When a name is given it wins over the ids in the event. It is split on '#' into
            // agent id, volume id and epoch, so "a#b#7" with valid GUIDs a and b gives epoch 7; a
            // name with fewer parts or bad values throws.
            if (!string.IsNullOrEmpty(eventArgs.SnapshotName))
            {
                var parts = eventArgs.SnapshotName.Split('#');
                agentId = Guid.Parse(parts[0]);
                volumeId = Guid.Parse(parts[1]);
                epoch = uint.Parse(parts[2], CultureInfo.InvariantCulture);
            }

            // The device is chosen by the same per-agent rule that Load uses.
            O3EMetadataCachingService.UpdateVeryShortSnapshotDescription(agentId, volumeId, epoch, eventArgs.State, GetAgentRelatedDevice(agentId));
        }

        /// <summary>
        /// Throws when the snapshots directory of the repository is missing from the default device; with
        /// disposeStorageGroupsAndDevicesIfNeeded the storage is let go first, so that it is opened anew later.
        /// </summary>
        public void VerifySnapshotsDirectoriesAvailability(bool disposeStorageGroupsAndDevicesIfNeeded = false)
        {
            var path = O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId);
            if (!DefaultDevice.DirectoryExists(path))
            {
                if (disposeStorageGroupsAndDevicesIfNeeded)
                {
                    // Storage is dropped before the throw, so that a later
                    // ReInitializeWithoutReloadingSnapshots opens it anew.
                    DropUnderlyingStuffWithoutUnloadingSnapshots();
                }

                throw new O3EException(string.Format(CultureInfo.InvariantCulture, "The snapshots directory '{0}' of repository '{1}' is not available", path, RepositoryName));
            }
        }

        public ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal> GetAgentVolumeSnapshotsStorage(Guid agentId, Guid volumeId)
        {
            // GetOrAdd creates the agent and volume maps on first use; callers get the live map,
            // not a copy.
            return _snapshots
                .GetOrAdd(agentId, x => new ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>())
                .GetOrAdd(volumeId, x => new ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>());
        }

        /// <summary>
        /// The passphrase goes to the encrypted storage group when there is one, and to the default
        /// group otherwise.
        /// </summary>
        public void SetStorageGroupPassphrase(string storageGroupPassphrase)
        {
            (EncryptedStorageGroup ?? DefaultStorageGroup).SetPassphrase(storageGroupPassphrase);
        }

        public void Dispose()
        {
            // A second call returns at once; the flag is set only after the storage has been
            // disposed.
            if (_disposed)
            {
                return;
            }

            lock (_storageLock)
            {
                // The clones factory is disposed before the devices it was built over.
                SnapshotClonesFactory.Dispose();
                DisposeStorage();
                _disposed = true;
            }
        }

        #endregion

        private void AddSnapshotInternal(Guid agentId, Guid volumeId, uint epoch, IO3EVolumeSnapshotInternal snapshot)
        {
            // An existing entry with the same epoch or name is replaced.
            GetAgentVolumeSnapshotsStorage(agentId, volumeId)[epoch] = snapshot;
            _snapshotsByName[snapshot.Specification.Name] = snapshot;
        }

        private void RemoveSnapshotInternal(IO3EVolumeSnapshotInternal snapshot)
        {
            var identifier = snapshot.SnapshotIdentifier;
            IO3EVolumeSnapshotInternal removed;
            // TryRemove makes removing a snapshot that is not indexed a no-op; the emptied maps
            // stay in place.
            GetAgentVolumeSnapshotsStorage(identifier.AgentId, identifier.VolumeDriverId).TryRemove(identifier.EpochNumber, out removed);
            _snapshotsByName.TryRemove(snapshot.Specification.Name, out removed);
        }

        private void VerifyEach(CancellationToken cancellationToken, Action<uint, uint> progressCallback, Action<IO3EVolumeSnapshotInternal> check, Action<string> onFailure)
        {
            // A copy, so snapshots added or removed during the run do not change the set being
            // checked.
            var snapshots = _snapshotsByName.Values.ToList();
            uint done = 0;
            foreach (var snapshot in snapshots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    check(snapshot);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation passes through without being logged.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Verification of snapshot '{0}' failed", snapshot.Specification.Name);
                    // With no onFailure the first error stops the whole run; with one, the failure
                    // is reported and the loop goes on.
                    if (onFailure == null)
                    {
                        throw;
                    }

                    onFailure(snapshot.Specification.Name);
                }

                // A snapshot counts as done after its check, whether it passed or was reported.
                progressCallback?.Invoke(++done, (uint)snapshots.Count);
            }
        }

        private void OpenStorage()
        {
            // A missing repository path falls back to a new O3ERepositoryPath and its default
            // names.
            var path = _repository.RepositoryPath ?? new O3ERepositoryPath();
            DefaultStorageGroup = (IO3EStorageGroupInternal)_session.OpenStorageGroup(path.DefaultStorageGroupName());
            DefaultDevice = (IO3EDeviceInternal)DefaultStorageGroup.OpenDevice(path.DefaultDeviceName());
            // The encrypted group and device are opened only when the path names an encrypted
            // part.
            if (!string.IsNullOrEmpty(path.Encrypted))
            {
                EncryptedStorageGroup = (IO3EStorageGroupInternal)_session.OpenStorageGroup(path.EncryptedStorageGroupName());
                EncryptedDevice = (IO3EDeviceInternal)EncryptedStorageGroup.OpenDevice(path.EncryptedDeviceName());
            }

            if (_createStorageGroups)
            {
                foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
                {
                    // Creates the snapshots directory on each device when the registry was asked
                    // to create storage groups.
                    device.OpenDirectory(O3EPath.BuildSnapshotsDirectoryPath(device, RepositoryId), true, true);
                }
            }
        }

        private void DisposeStorage()
        {
            // Devices are disposed before the groups that opened them. All four are then set to
            // null, so a second call does nothing.
            EncryptedDevice?.Dispose();
            DefaultDevice?.Dispose();
            EncryptedStorageGroup?.Dispose();
            DefaultStorageGroup?.Dispose();
            EncryptedDevice = null;
            DefaultDevice = null;
            EncryptedStorageGroup = null;
            DefaultStorageGroup = null;
        }

        private string BuildCoreFilePath(string fileName)
        {
            // Core files sit under the Cores root, in a directory named by the repository id.
            return O3EPath.Combine(O3EPath.BuildCoresRootDirectoryPath(DefaultDevice), RepositoryId.ToString(), fileName);
        }

        private string BuildAgentMarkerPath(Guid agentId, string suffix)
        {
            return O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), agentId + suffix);
        }

        private T ReadDataContract<T>(IO3EDeviceInternal device, string fullPath) where T : class, new()
        {
            // A missing file gives null; it is not created.
            if (!device.FileExists(fullPath))
            {
                return null;
            }

            return new O3EDataContractSerializer<T>(CreateOrOpenDataFile(device, fullPath, O3EContentType.DataContract)).ReadDataContract();
        }

        private void WriteDataContract<T>(IO3EDeviceInternal device, string fullPath, T value) where T : class, new()
        {
            new O3EDataContractSerializer<T>(CreateOrOpenDataFile(device, fullPath, O3EContentType.DataContract)).WriteDataContract(value);
        }

        private static void CreateEmptyFile(IO3EDeviceInternal device, string fullPath)
        {
            // Does nothing when the file already exists, so a second call leaves the marker as it
            // is.
            if (!device.FileExists(fullPath))
            {
                device.OpenDirectory(O3EPath.GetParent(fullPath), true, true);
                using (device.CreateFile(fullPath))
                {
                }
            }
        }

        private static void DeleteFileIfExists(IO3EDeviceInternal device, string fullPath)
        {
            if (device.FileExists(fullPath))
            {
                device.DeleteFile(fullPath);
            }
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                // The message carries the runtime type name; Load is the method here that checks
                // this flag.
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
