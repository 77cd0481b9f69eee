/*
 * Keeps an in-memory index of the volume snapshots of one repository and owns the storage groups
 * and devices they sit on. Two concurrent maps, one nested by agent, volume and epoch and one by
 * name, are always changed together through AddSnapshotInternal and RemoveSnapshotInternal; Load
 * clears both and refills them from a loader that reads either the metadata cache or the devices.
 * The constructor opens the default storage group and device, and the encrypted ones only when the
 * repository path names them. Repository-wide files (Core info, agent info, custom metadata,
 * markers, usage log) are read and written on the default device only. _storageLock serializes the
 * read-modify-write file updates with disposing and reopening storage, which can happen with a new
 * session while the snapshot maps stay as they are.
 */
namespace Replay.Core.Implementation.O3E.Phantom
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Replay.Common.Contracts;
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.Common.O3E.Phantom.Implementation;
    using Replay.Common.O3E.Phantom.Implementation.Internal;
    using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
    using Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Settings;
    using Replay.Logging;

    /// <summary>
    /// The snapshots of one repository of one Core, by agent, volume and epoch and by name, with the storage groups
    /// and devices they live on and the repository-wide files beside them (Core information, agent information,
    /// markers, usage log). The default device keeps plain snapshots, the encrypted device (when the repository has
    /// one) the snapshots of agents that encrypt.
    /// </summary>
    internal class O3EVolumeSnapshotRegistry : IO3EVolumeSnapshotRegistryInternal
    {
        private const string CoreSecurityInfoFileName = "O3ERepositoryCoreSecurityInfo";
        private const string CoreInfoFileName = "O3ERepositoryCoreInfo";
        private const string UsageLogFileName = "RepositoryUsage.log";
        /// <summary>
        /// Appended to an agent id to form a marker file name in the snapshots directory, giving
        /// "&lt;agentId&gt;.migration".
        /// </summary>
        private const string AgentMigrationMarkerSuffix = ".migration";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Taken for the read-modify-write of agent custom metadata and the usage log, and around
        /// disposing or reopening storage; plain lookups and the single-file writes of Core and
        /// agent info do not take it.
        /// </summary>
        private readonly object _storageLock = new object();
        private readonly IO3ERepository _repository;
        private readonly Guid _coreId;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IEventGenerator _eventGenerator;
        private readonly bool _createStorageGroups;
        private readonly bool _loadLight;

        /// <summary>
        /// Agent to volume to epoch. Inner maps are created on demand by
        /// GetAgentVolumeSnapshotsStorage, so an agent may have empty volume maps left by lookups;
        /// GetStoredAgents filters those out.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>> _snapshots =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>>();
        /// <summary>
        /// Case-insensitive by name; SnapshotCount, SnapshotsSize, verification and
        /// DeleteAllSnapshots all work from this map rather than the nested one.
        /// </summary>
        private readonly ConcurrentDictionary<string, IO3EVolumeSnapshotInternal> _snapshotsByName =
            new ConcurrentDictionary<string, IO3EVolumeSnapshotInternal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Not readonly because ReInitializeWithoutReloadingSnapshots swaps in a new session.
        /// </summary>
        private IO3ESession _session;
        /// <summary>
        /// Changed only through Interlocked, so concurrent start and finish notifications from
        /// several threads never lose a count.
        /// </summary>
        private int _deletionsInProgress;
        /// <summary>
        /// Set under _storageLock in Dispose; CheckDisposed reads it at the start of Load.
        /// </summary>
        private bool _disposed;

        public O3EVolumeSnapshotRegistry(
            IO3ESession session,
            IO3ERepository repository,
            Guid coreId,
            IEncryptionKeyService encryptionKeyService,
            IAgentsProvider agentsProvider,
            IO3EMetadataCachingService metadataCachingService,
            ICoreSettingsService coreSettingsService,
            IEventGenerator eventGenerator,
            bool createStorageGroups,
            bool loadLight)
        {
            // Only session and repository are checked here; the other dependencies are stored as
            // given, even when null.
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
            _coreSettingsService = coreSettingsService;
            _eventGenerator = eventGenerator;
            _createStorageGroups = createStorageGroups;
            _loadLight = loadLight;
            // Built from both the Core id and the repository's id; every snapshots, Core and agent
            // path in this class is built from it.
            RepositoryId = O3ERepositoryId.Build(coreId, repository.Id);
            // A default configuration stands in when the repository has none, so later reads of
            // its flags never meet null.
            LowLevelConfiguration = repository.Configuration.LowLevelConfiguration ?? new O3ELowLevelConfiguration();
            // The lambda reads the _session field when Value is first used, so a server query not
            // yet made after ReInitializeWithoutReloadingSnapshots uses the new session; once
            // made, the result is cached.
            ServerVersionInfo = new Lazy<O3EServerVersionInfo>(() => _session.Library.GetServerVersionInfo(_session.Credentials));
            PluginVersionInfo = new Lazy<O3EPluginVersionInfo>(() => new O3EPluginVersionInfo
            {
                Label = typeof(O3EVolumeSnapshotRegistry).Assembly.GetName().Name,
                Version = typeof(O3EVolumeSnapshotRegistry).Assembly.GetName().Version.ToString()
            });
            // Runs last because it needs RepositoryId (for the snapshots directories) and the
            // session already in place.
            OpenStorage();
        }

        #region IO3EVolumeSnapshotRegistry

        public O3ERepositoryId RepositoryId { get; }

        public string RepositoryName
        {
            get { return _repository.Name; }
        }

        public ulong SnapshotCount
        {
            get { return (ulong)_snapshotsByName.Count; }
        }

        public ulong SnapshotsSize
        {
            // Sums TotalSnapshotSize over every snapshot known by name, starting from zero; an
            // empty registry gives 0.
            get { return _snapshotsByName.Values.Aggregate(0UL, (sum, x) => sum + x.TotalSnapshotSize); }
        }

        public Lazy<O3EServerVersionInfo> ServerVersionInfo { get; }

        public Lazy<O3EPluginVersionInfo> PluginVersionInfo { get; }

        /// <summary>
        /// Loads the snapshots, from the metadata cache when the repository allows it and caching is on, otherwise
        /// by walking the devices.
        /// </summary>
        public void Load(CancellationToken cancellationToken, ProgressCallback progressCallback)
        {
            CheckDisposed();
            // Both maps are emptied first, so a load replaces the index rather than merging into
            // it; lookups made during a load see only the snapshots loaded so far.
            DropVolumeSnapshotsCache();
            // The encrypted device is passed only when OpenStorage opened one.
            var devices = EncryptedDevice != null ? new[] { DefaultDevice, EncryptedDevice } : new[] { DefaultDevice };
            // The cache loader is chosen only when the repository allows loading from the fast
            // cache and the configuration enables metadata caching; if either is false, the
            // devices are walked.
            IO3EVolumeSnapshotsLoader loader = _repository.CanLoadSnapshotsFromFastCache && LowLevelConfiguration.EnableMetadataCaching
                ? (IO3EVolumeSnapshotsLoader)new O3EVolumeSnapshotsLoaderFromCache(LowLevelConfiguration, this, O3EMetadataCachingService, RepositoryId, devices)
                : new O3EVolumeSnapshotsLoaderFromRepository(LowLevelConfiguration, this, O3EMetadataCachingService, _eventGenerator, RepositoryId, devices);
            // Subscribed before Load runs so no loaded snapshot is missed; each goes into both
            // maps, and a later snapshot with the same agent, volume and epoch or name replaces
            // the earlier one.
            loader.VolumeSnapshotLoaded += (sender, args) => AddSnapshotInternal(args.AgentId, args.VolumeDriverId, args.EpochNumber, args.VolumeSnapshot);
            loader.Load(cancellationToken, progressCallback);
            _logger.Info("'{0}' snapshots of repository '{1}' are loaded", _snapshotsByName.Count, RepositoryName);
        }

        public IEnumerable<Guid> GetStoredAgents()
        {
            // An agent counts only if at least one of its volume maps holds a snapshot; ToList
            // returns a copy that later changes do not affect.
            return _snapshots.Where(x => x.Value.Values.Any(v => v.Count != 0)).Select(x => x.Key).ToList();
        }

        public IDictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>> GetAgentSnapshots(Guid agentId)
        {
            ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>> volumes;
            // TryGetValue leaves the map untouched for an unknown agent, which gets an empty
            // dictionary rather than null.
            if (!_snapshots.TryGetValue(agentId, out volumes))
            {
                return new Dictionary<Guid, IDictionary<uint, IO3EVolumeSnapshot>>();
            }

            // Copies both levels into plain dictionaries, so the caller's result does not change
            // with later adds or removes.
            return volumes.ToDictionary(
                x => x.Key,
                x => (IDictionary<uint, IO3EVolumeSnapshot>)x.Value.ToDictionary(y => y.Key, y => (IO3EVolumeSnapshot)y.Value));
        }

        public IO3EVolumeSnapshot FindSnapshotByName(string snapshotName)
        {
            IO3EVolumeSnapshotInternal snapshot;
            // Null or empty names return null before the lookup, since a ConcurrentDictionary
            // throws on a null key.
            return !string.IsNullOrEmpty(snapshotName) && _snapshotsByName.TryGetValue(snapshotName, out snapshot) ? snapshot : null;
        }

        public IO3EVolumeSnapshot FindSnapshotByIdentifier(SnapshotIdentifier snapshotIdentifier)
        {
            // A null identifier gives null; otherwise the lookup goes through agent, volume and
            // epoch.
            return snapshotIdentifier == null
                ? null
                : FindSnapshotByAgentIdDriverIdEpoch(snapshotIdentifier.AgentId, snapshotIdentifier.VolumeDriverId, snapshotIdentifier.EpochNumber);
        }

        public IO3EVolumeSnapshot FindSnapshotByAgentIdDriverIdEpoch(Guid agentId, Guid driverVolumeId, uint epoch)
        {
            IO3EVolumeSnapshotInternal snapshot;
            // GetAgentVolumeSnapshotsStorage adds empty maps for an unknown agent or volume, so a
            // miss leaves empty entries behind, which GetStoredAgents ignores.
            return GetAgentVolumeSnapshotsStorage(agentId, driverVolumeId).TryGetValue(epoch, out snapshot) ? snapshot : null;
        }

        public O3EVersionInfo GetSnapshotVersionInfo(string snapshotName)
        {
            var snapshot = FindSnapshotByName(snapshotName);
            // Null when no snapshot has that name.
            return snapshot == null ? null : snapshot.Specification.VersionInfo;
        }

        public T ReadAgentCustomMetadata<T>(Guid agentId, string name)
        {
            // ReadDataContract gives null when the file is missing, and this read takes no lock.
            var specification = ReadDataContract<CustomMetadataSpecification>(DefaultDevice, O3EPath.BuildAgentMetadataFilePath(DefaultDevice, RepositoryId, agentId));
            object value;
            // Also default(T) when the name is absent or the stored value is of another type: a
            // boxed int read as long fails the is-check and gives 0.
            return specification != null && specification.CustomMetadata.TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }

        public void WriteAgentCustomMetadata<T>(Guid agentId, string name, T value)
        {
            var path = O3EPath.BuildAgentMetadataFilePath(DefaultDevice, RepositoryId, agentId);
            // The lock keeps concurrent writers in this registry from losing each other's entries
            // between the read and the write.
            lock (_storageLock)
            {
                // A missing file starts a new specification; entries under other names in an
                // existing file are kept.
                var specification = ReadDataContract<CustomMetadataSpecification>(DefaultDevice, path) ?? new CustomMetadataSpecification();
                specification.CustomMetadata[name] = value;
                WriteDataContract(DefaultDevice, path, specification);
            }
        }

        public O3ERepositoryCoreSecurityInfo ReadCoreSecurityInfo()
        {
            // Null when the file does not exist.
            return ReadDataContract<O3ERepositoryCoreSecurityInfo>(DefaultDevice, BuildCoreFilePath(CoreSecurityInfoFileName));
        }

        public void WriteCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo)
        {
            // Core files sit under the cores root in a folder named by RepositoryId, not in the
            // snapshots directory.
            WriteDataContract(DefaultDevice, BuildCoreFilePath(CoreSecurityInfoFileName), securityInfo);
        }

        public void WriteCoreInfo(O3ERepositoryCoreInfo coreInfo)
        {
            WriteDataContract(DefaultDevice, BuildCoreFilePath(CoreInfoFileName), coreInfo);
        }

        public void WriteRepositoryAgentInfo(O3ERepositoryStoredAgentInfo agentInfo)
        {
            // The path comes from agentInfo.Id, and an existing file is overwritten.
            WriteDataContract(DefaultDevice, O3EPath.BuildAgentInfoFilePath(DefaultDevice, RepositoryId, agentInfo.Id), agentInfo);
        }

        public void CleanUpRepositoryAgentInfo(Guid agentId)
        {
            // Does nothing when the file is absent.
            DeleteFileIfExists(DefaultDevice, O3EPath.BuildAgentInfoFilePath(DefaultDevice, RepositoryId, agentId));
        }

        /// <summary>Appends a line to the repository's usage log, which tells which Cores mounted and left it.</summary>
        public void AppendRepositoryUsageLog(string message)
        {
            // The log file lives in the repository's snapshots directory on the default device.
            var path = O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), UsageLogFileName);
            lock (_storageLock)
            {
                // Creates the file empty if it is absent, so the first message starts at offset 0.
                var file = CreateOrOpenDataFile(DefaultDevice, path);
                byte[] existing;
                using (var reader = file.StartReading())
                {
                    // The current data size is the offset the new line goes to: with 120 bytes
                    // present and a 30-byte line, the write covers 120 to 150; the read is skipped
                    // for an empty file.
                    existing = new byte[file.DataSize];
                    if (existing.Length != 0)
                    {
                        reader.Read(existing, 0, (ulong)existing.Length);
                    }
                }

                // UTF-8 with the platform's newline, so one call adds one line.
                var line = Encoding.UTF8.GetBytes(message + Environment.NewLine);
                using (var writer = file.StartWritingStashed())
                {
                    // Flushed before the writer is disposed, still under the lock, so the next
                    // append sees the new size.
                    writer.Write((ulong)existing.Length, (ulong)line.Length, line);
                    writer.Flush();
                }
            }
        }

        public void CreateRepositoryOnlineMarkerFile()
        {
            // CreateEmptyFile leaves an existing marker in place.
            CreateEmptyFile(DefaultDevice, O3EPath.BuildRepositoryOnlineMarkerPath(DefaultDevice, RepositoryId));
        }

        public void DeleteRepositoryOnlineMarkerFile()
        {
            DeleteFileIfExists(DefaultDevice, O3EPath.BuildRepositoryOnlineMarkerPath(DefaultDevice, RepositoryId));
        }

        public void CreateAgentMigrationInProgressMarkerFile(Guid agentId)
        {
            // The marker sits beside the agents' directories in the snapshots directory of the
            // default device.
            CreateEmptyFile(DefaultDevice, BuildAgentMarkerPath(agentId, AgentMigrationMarkerSuffix));
        }

        public void DeleteAgentMigrationInProgressMarkerFile(Guid agentId)
        {
            DeleteFileIfExists(DefaultDevice, BuildAgentMarkerPath(agentId, AgentMigrationMarkerSuffix));
        }

        public void NotifySnapshotDeletionStarted()
        {
            Interlocked.Increment(ref _deletionsInProgress);
        }

        public void NotifySnapshotDeletionFinished()
        {
            Interlocked.Decrement(ref _deletionsInProgress);
        }

        /// <summary>
        /// Checks every snapshot; a snapshot whose check fails is given to resolveAndDelete by name. Progress counts
        /// the snapshots checked.
        /// </summary>
        public void VerifyIntegrity(CancellationToken cancellationToken, Action<string> resolveAndDelete, Action<uint, uint> progressCallback)
        {
            // Task.Wait with the token throws OperationCanceledException on cancellation, which
            // VerifyEach rethrows; a failed verification arrives wrapped in an AggregateException
            // and goes to resolveAndDelete.
            VerifyEach(cancellationToken, progressCallback, x => x.StartIntegrityVerification(cancellationToken, null).Wait(cancellationToken), resolveAndDelete);
        }

        public void VerifyReadingData(CancellationToken cancellationToken, Action<uint, uint> progressCallback)
        {
            // With no failure handler, the first failing snapshot's exception is logged and then
            // propagates, ending the walk.
            VerifyEach(cancellationToken, progressCallback, x => x.StartDataReadVerification(cancellationToken, null).Wait(cancellationToken), null);
        }

        public void DeleteAllSnapshots()
        {
            // Walks a copy, so removals from the map during deletion do not disturb the loop.
            foreach (var snapshot in _snapshotsByName.Values.ToList())
            {
                snapshot.Delete();
            }

            // Both maps are cleared afterwards whether or not each Delete removed its own entry.
            DropVolumeSnapshotsCache();
        }

        /// <summary>
        /// Uses the repositoryId passed in, not this registry's RepositoryId, on each device this
        /// registry has open.
        /// </summary>
        public void DeleteContainers(O3ERepositoryId repositoryId)
        {
            foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
            {
                var path = O3EPath.BuildSnapshotsDirectoryPath(device, repositoryId);
                if (device.DirectoryExists(path))
                {
                    // The whole snapshots directory is deleted; a device without it is skipped.
                    device.OpenDirectory(path, false, false).Delete();
                }
            }
        }

        #endregion

        #region IO3EVolumeSnapshotRegistryInternal

        public O3ELowLevelConfiguration LowLevelConfiguration { get; }

        public IO3EMetadataCachingService O3EMetadataCachingService { get; }

        public IO3EStorageGroupInternal DefaultStorageGroup { get; private set; }

        public IO3EStorageGroupInternal EncryptedStorageGroup { get; private set; }

        public IO3EDeviceInternal DefaultDevice { get; private set; }

        public IO3EDeviceInternal EncryptedDevice { get; private set; }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        public IO3EDataFile CreateOrOpenDataFile(IO3EDeviceInternal device, string fullPath)
        {
            // The parent directory is created when missing.
            var directory = device.OpenDirectory(O3EPath.GetParent(fullPath), createIfNotExists: true, readOnly: false);
            var name = O3EPath.GetNameFromFullPath(fullPath);
            if (!directory.ContainsFile(name))
            {
                // The new file is disposed at once and then found again, so creating and opening
                // share one path.
                using (directory.CreateFile(name))
                {
                }
            }

            var fileDescription = directory.FindFile(name, false, true);
            // Every file opened this way is typed as a data contract, the usage log included.
            return new O3EDataFile(fileDescription, O3EContentType.DataContract, LowLevelConfiguration);
        }

        /// <summary>
        /// Encrypts with the key when one is given; compresses when the repository does, or always when encrypting
        /// and the configuration forces it.
        /// </summary>
        public O3ERecordProcessingPipelineParameters GetPipelineParameters(string keyId, IO3EDevice device, bool loadKeys = true)
        {
            // A null or empty key id means no encryption.
            var encrypt = !string.IsNullOrEmpty(keyId);
            // Compression follows the repository setting, or is forced when encrypting and the
            // configuration demands it: compression off, a key given and forcing on gives Encrypt
            // and Compress both true.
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
            // An agent is treated as encrypted only when its directory exists in the snapshots
            // directory of the encrypted device; with no encrypted device open, the default device
            // is returned.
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
            // A new SHA1 instance per call, disposed at the end.
            using (var sha1 = SHA1.Create())
            {
                // A null identifier hashes as the empty string instead of throwing.
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(uniqueIdentifier ?? string.Empty));
                // BitConverter reads the first 8 hash bytes in the machine's byte order.
                return BitConverter.ToUInt64(hash, 0);
            }
        }

        public void UnsafeDropUnderlyingStuffWithoutUnloadingSnapshots()
        {
            // Disposes storage without taking _storageLock, unlike
            // DropUnderlyingStuffWithoutUnloadingSnapshots.
            DisposeStorage();
        }

        public void DropUnderlyingStuffWithoutUnloadingSnapshots()
        {
            // Under the lock so disposal does not interleave with a metadata write or a
            // reinitialization; afterwards the device properties are null until storage is opened
            // again.
            lock (_storageLock)
            {
                DisposeStorage();
            }
        }

        public void ReInitializeWithoutReloadingSnapshots(IO3ESession session)
        {
            lock (_storageLock)
            {
                // Dispose the old storage, swap the session, open anew, all under one lock hold so
                // no locked writer sees a half-opened state; the snapshot maps are left untouched.
                DisposeStorage();
                _session = session;
                OpenStorage();
            }
        }

        public void DropVolumeSnapshotsCache()
        {
            // The two maps are cleared one after the other, not atomically together.
            _snapshots.Clear();
            _snapshotsByName.Clear();
        }

        public void AddSnapshot(IO3EVolumeSnapshot snapshot)
        {
            // Throws InvalidCastException when the snapshot does not implement the internal
            // interface.
            var internalSnapshot = (IO3EVolumeSnapshotInternal)snapshot;
            var identifier = internalSnapshot.SnapshotIdentifier;
            AddSnapshotInternal(identifier.AgentId, identifier.VolumeDriverId, identifier.EpochNumber, internalSnapshot);
        }

        public void DeleteSnapshot(IO3EVolumeSnapshot snapshot, VolumeImageHeader volumeImageHeader, VolumeImageHeaderLight volumeImageHeaderLight)
        {
            // The index is updated before the metadata cache is told of the deletion.
            RemoveSnapshotInternal((IO3EVolumeSnapshotInternal)snapshot);
            O3EMetadataCachingService.OnVolumeSnapshotDeleted(snapshot.Specification, volumeImageHeader, volumeImageHeaderLight);
        }

        public void DeleteSnapshotsRange(IList<IO3EVolumeSnapshot> snapshots, IList<VolumeImageHeader> volumeImageHeaders, IList<VolumeImageHeaderLight> volumeImageHeadersLight)
        {
            foreach (var snapshot in snapshots)
            {
                RemoveSnapshotInternal((IO3EVolumeSnapshotInternal)snapshot);
            }

            // The cache is notified once for the whole list after every snapshot is removed from
            // the maps.
            O3EMetadataCachingService.OnVolumeSnapshotsDeleted(snapshots.Select(x => x.Specification).ToList(), volumeImageHeaders, volumeImageHeadersLight);
        }

        public IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromCache()
        {
            // Descriptions from the default device come before those from the encrypted one.
            return new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null).SelectMany(x => O3EMetadataCachingService.GetSnapshotDescriptions(x)).ToList();
        }

        /// <summary>The snapshots the devices hold, by their directories: agent, volume, epoch.</summary>
        public IEnumerable<O3EVeryShortSnapshotDescription> ReadSnapshotDescriptionsFromO3E()
        {
            var result = new List<O3EVeryShortSnapshotDescription>();
            foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
            {
                var rootPath = O3EPath.BuildSnapshotsDirectoryPath(device, RepositoryId);
                if (!device.DirectoryExists(rootPath))
                {
                    continue;
                }

                // Directories whose names are not GUIDs are skipped at the agent and the volume
                // level.
                foreach (var agentDirectory in device.OpenDirectory(rootPath, false, true).Subdirectories)
                {
                    Guid agentId;
                    if (!Guid.TryParse(agentDirectory.Name, out agentId))
                    {
                        continue;
                    }

                    foreach (var volumeDirectory in agentDirectory.Subdirectories)
                    {
                        Guid volumeId;
                        if (!Guid.TryParse(volumeDirectory.Name, out volumeId))
                        {
                            continue;
                        }

                        foreach (var epochDirectory in volumeDirectory.Subdirectories)
                        {
                            uint epoch;
                            // NumberStyles.None accepts digits only: "12" parses, while " 12",
                            // "+12" or "1,2" are skipped.
                            if (uint.TryParse(epochDirectory.Name, NumberStyles.None, CultureInfo.InvariantCulture, out epoch))
                            {
                                result.Add(new O3EVeryShortSnapshotDescription
                                {
                                    AgentId = agentId,
                                    DriverVolumeId = volumeId,
                                    Epoch = epoch,
                                    Name = new SnapshotIdentifier(agentId, volumeId, epoch).ToString()
                                });
                            }
                        }
                    }
                }
            }

            return result;
        }

        public void OnVolumeSnapshotCreationStateChanged(O3EVolumeSnapshotCreationStateChangedEventArgs eventArgs)
        {
            var agentId = eventArgs.AgentId;
            var volumeId = eventArgs.VolumeDriverId;
            var epoch = eventArgs.EpochNumber;
            // When a name is given, its agent#volume#epoch parts override the three id fields; a
            // malformed name makes Parse throw.
            if (!string.IsNullOrEmpty(eventArgs.SnapshotName))
            {
                var parts = eventArgs.SnapshotName.Split('#');
                agentId = Guid.Parse(parts[0]);
                volumeId = Guid.Parse(parts[1]);
                epoch = uint.Parse(parts[2], CultureInfo.InvariantCulture);
            }

            // The device is chosen per agent, so an encrypting agent's state lands in the
            // encrypted device's cache.
            O3EMetadataCachingService.UpdateVeryShortSnapshotDescription(agentId, volumeId, epoch, eventArgs.State, GetAgentRelatedDevice(agentId));
        }

        /// <summary>
        /// Throws when the snapshots directory of the repository is missing from the default device; with
        /// disposeStorageGroupsAndDevicesIfNeeded the storage is let go first, so that it is opened anew later.
        /// </summary>
        public void VerifySnapshotsDirectoriesAvailability(bool disposeStorageGroupsAndDevicesIfNeeded = false)
        {
            // Only the default device is checked.
            var path = O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId);
            if (!DefaultDevice.DirectoryExists(path))
            {
                if (disposeStorageGroupsAndDevicesIfNeeded)
                {
                    // Storage is dropped under the lock before the exception, so a caller must
                    // reopen it with ReInitializeWithoutReloadingSnapshots.
                    DropUnderlyingStuffWithoutUnloadingSnapshots();
                }

                throw new O3EException(string.Format(CultureInfo.InvariantCulture, "The snapshots directory '{0}' of repository '{1}' is not available", path, RepositoryName));
            }
        }

        public ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal> GetAgentVolumeSnapshotsStorage(Guid agentId, Guid volumeId)
        {
            // Concurrent callers for the same agent and volume always get the same inner
            // dictionary, because GetOrAdd stores only one value per key.
            return _snapshots
                .GetOrAdd(agentId, x => new ConcurrentDictionary<Guid, ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>>())
                .GetOrAdd(volumeId, x => new ConcurrentDictionary<uint, IO3EVolumeSnapshotInternal>());
        }

        /// <summary>
        /// The passphrase goes to the encrypted storage group when there is one, otherwise to the
        /// default group.
        /// </summary>
        public void SetStorageGroupPassphrase(string storageGroupPassphrase)
        {
            (EncryptedStorageGroup ?? DefaultStorageGroup).SetPassphrase(storageGroupPassphrase);
        }

        /// <summary>
        /// A snapshot made after a rollback is incomplete until it takes over from the snapshot rolled back; the
        /// incomplete snapshots of the volume whose rolled-back snapshot is loaded are fixed from it.
        /// </summary>
        public void ResolveIncompleteSnapshots(Guid agentId, Guid volumeId)
        {
            // Walks a copy of the volume's snapshots, so a fix that changes the map does not
            // disturb the loop.
            foreach (var snapshot in GetAgentVolumeSnapshotsStorage(agentId, volumeId).Values.ToList())
            {
                var incompleteInfo = snapshot.Specification.IncompleteInfo;
                // Only snapshots marked both incomplete and created after a rollback are
                // considered.
                if (incompleteInfo == null || !incompleteInfo.Incomplete || !incompleteInfo.IncompleteCreatedAfterRollback)
                {
                    continue;
                }

                // The snapshot rolled back onto is the one the server's linkage names as previous.
                var linkage = snapshot.Specification.O3ELinkage;
                if (!incompleteInfo.AbsentRolledBackSnapshotO3E || linkage == null || string.IsNullOrEmpty(linkage.PreviousSnapshotName))
                {
                    continue;
                }

                // When the rolled-back snapshot is not loaded, the snapshot stays incomplete until
                // a later call.
                var rolledBack = FindSnapshotByName(linkage.PreviousSnapshotName) as IO3EVolumeSnapshotInternal;
                if (rolledBack != null)
                {
                    snapshot.FixIncompleteAfterRollback(rolledBack);
                }
            }
        }

        /// <summary>The file named after a temporary user tells the next load to remove that user from the server.</summary>
        public void CreateTempUserMarkerFile(string name)
        {
            // The name is used as a file name in the snapshots directory of the default device; an
            // existing file is left as is.
            CreateEmptyFile(DefaultDevice, O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), name));
        }

        public void DeleteTempUserMarkerFile(string name)
        {
            DeleteFileIfExists(DefaultDevice, O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), name));
        }

        public void Dispose()
        {
            // A second Dispose returns without taking the lock.
            if (_disposed)
            {
                return;
            }

            lock (_storageLock)
            {
                DisposeStorage();
                _disposed = true;
            }
        }

        #endregion

        private void AddSnapshotInternal(Guid agentId, Guid volumeId, uint epoch, IO3EVolumeSnapshotInternal snapshot)
        {
            // The indexers overwrite: a snapshot for an epoch already present replaces it, and the
            // same goes for a name.
            GetAgentVolumeSnapshotsStorage(agentId, volumeId)[epoch] = snapshot;
            _snapshotsByName[snapshot.Specification.Name] = snapshot;
        }

        private void RemoveSnapshotInternal(IO3EVolumeSnapshotInternal snapshot)
        {
            var identifier = snapshot.SnapshotIdentifier;
            IO3EVolumeSnapshotInternal removed;
            // TryRemove does nothing for a missing key, so removing a snapshot twice is harmless.
            GetAgentVolumeSnapshotsStorage(identifier.AgentId, identifier.VolumeDriverId).TryRemove(identifier.EpochNumber, out removed);
            _snapshotsByName.TryRemove(snapshot.Specification.Name, out removed);
        }

        private void VerifyEach(CancellationToken cancellationToken, Action<uint, uint> progressCallback, Action<IO3EVolumeSnapshotInternal> check, Action<string> onFailure)
        {
            // Works on a copy; the progress total is the count at the start.
            var snapshots = _snapshotsByName.Values.ToList();
            uint done = 0;
            foreach (var snapshot in snapshots)
            {
                // Checked before each snapshot so cancellation stops between checks.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    check(snapshot);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Verification of snapshot '{0}' failed", snapshot.Specification.Name);
                    if (onFailure == null)
                    {
                        // The bare throw keeps the original stack.
                        throw;
                    }

                    onFailure(snapshot.Specification.Name);
                }

                // Progress counts every snapshot, handled failures included: with 3 snapshots the
                // calls are (1,3), (2,3), (3,3).
                progressCallback?.Invoke(++done, (uint)snapshots.Count);
            }
        }

        private void OpenStorage()
        {
            // A repository without a path uses a default one.
            var path = _repository.RepositoryPath ?? new O3ERepositoryPath();
            DefaultStorageGroup = (IO3EStorageGroupInternal)_session.OpenStorageGroup(path.DefaultStorageGroupName());
            DefaultDevice = (IO3EDeviceInternal)DefaultStorageGroup.OpenDevice(path.DefaultDeviceName(), new EmptyLockingPolicy());
            // The encrypted group and device are opened only when the path names an encrypted
            // part.
            if (!string.IsNullOrEmpty(path.Encrypted))
            {
                EncryptedStorageGroup = (IO3EStorageGroupInternal)_session.OpenStorageGroup(path.EncryptedStorageGroupName());
                EncryptedDevice = (IO3EDeviceInternal)EncryptedStorageGroup.OpenDevice(path.EncryptedDeviceName(), new EmptyLockingPolicy());
            }

            // Creates the snapshots directory on each open device, so later directory checks pass
            // on a new repository.
            if (_createStorageGroups)
            {
                foreach (var device in new[] { DefaultDevice, EncryptedDevice }.Where(x => x != null))
                {
                    device.OpenDirectory(O3EPath.BuildSnapshotsDirectoryPath(device, RepositoryId), true, true);
                }
            }
        }

        private void DisposeStorage()
        {
            // Devices are disposed before their storage groups.
            EncryptedDevice?.Dispose();
            DefaultDevice?.Dispose();
            EncryptedStorageGroup?.Dispose();
            DefaultStorageGroup?.Dispose();
            // Nulling the properties makes a repeated dispose harmless and lets
            // GetAgentRelatedDevice and the Where filters treat the encrypted device as absent.
            EncryptedDevice = null;
            DefaultDevice = null;
            EncryptedStorageGroup = null;
            DefaultStorageGroup = null;
        }

        private string BuildCoreFilePath(string fileName)
        {
            // Cores root, then RepositoryId, then the file name.
            return O3EPath.Combine(O3EPath.BuildCoresRootDirectoryPath(DefaultDevice), RepositoryId.ToString(), fileName);
        }

        private string BuildAgentMarkerPath(Guid agentId, string suffix)
        {
            return O3EPath.Combine(O3EPath.BuildSnapshotsDirectoryPath(DefaultDevice, RepositoryId), agentId + suffix);
        }

        private T ReadDataContract<T>(IO3EDeviceInternal device, string fullPath) where T : class, new()
        {
            // A missing file gives null and, unlike CreateOrOpenDataFile, creates nothing.
            if (!device.FileExists(fullPath))
            {
                return null;
            }

            return new O3EDataContractSerializer<T>(CreateOrOpenDataFile(device, fullPath)).ReadDataContract();
        }

        private void WriteDataContract<T>(IO3EDeviceInternal device, string fullPath, T value) where T : class, new()
        {
            // Creates the file if missing, then writes the value over whatever it held.
            new O3EDataContractSerializer<T>(CreateOrOpenDataFile(device, fullPath)).WriteDataContract(value);
        }

        private static void CreateEmptyFile(IO3EDeviceInternal device, string fullPath)
        {
            // An existing file is left alone; otherwise the parent directories are created first.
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
            // The existence check keeps deleting an absent file from being an error here.
            if (device.FileExists(fullPath))
            {
                device.DeleteFile(fullPath);
            }
        }

        private void CheckDisposed()
        {
            // Only Load calls this; the other members do not check for disposal.
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
