/*
 * Keeps the set of backup repositories: it loads their saved configurations on first use, creates
 * new ones from backup locations after checking the manifests and segment layout found there, and
 * deletes, mounts or unmounts them. Repository objects live in a shared repositories storage,
 * while each configuration is saved as one setting in a child configuration namespace, keyed by
 * the repository id string. Every public operation that touches repositories first calls
 * EnsureInitialized so the saved repositories are loaded. Creation validates and orders the
 * locations, builds the repository through the factory, saves its configuration, registers it,
 * adds an agents group and imports unknown encryption keys. It then queues a maintenance job, and
 * a mount event is raised when that job succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.BackupRepository;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Location;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.BackupStorage
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
    public class BackupRepositoryService : ConfigurableService<BackupRepositoryServiceConfiguration>, IBackupRepositoryService
    {
        public const string ServiceConfigurationName = "BackupRepositoryService";
        /// <summary>
        /// Child namespace that holds one setting per repository, keyed by the Guid string;
        /// LoadRepositories reads all of these settings back at startup.
        /// </summary>
        protected const string BackupChildNamespaceName = "BackupRepositories";

        private readonly IRepositoriesStorage _repositoriesStorage;
        private readonly IBackupRepositoryFactory _repositoryFactory;
        private readonly IConfigurationService _repositoriesConfigurationService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IBackupHelper _backupHelper;
        private readonly ICloudService _cloudService;
        private readonly IAgentsGroupsService _agentsGroupsService;

        /// <summary>
        /// Set only inside the lock in Initialize, after LoadRepositories has finished; it is read
        /// without the lock by the fast path in Initialize and by EnsureInitialized.
        /// </summary>
        private bool _isInitialized;
        private readonly object _initializeLock = new object();

        public BackupRepositoryService(
            IConfigurationService configurationService,
            IRepositoriesStorage repositoriesStorage,
            IBackupRepositoryFactory repositoryFactory,
            IBackgroundJobService backgroundJobService,
            IDiskLayoutHelperFactory diskLayoutHelperFactory,
            IEncryptionKeyService encryptionKeyService,
            IEventGenerator eventGenerator,
            IBackupHelper backupHelper,
            ICloudService cloudService,
            IAgentsGroupsService agentsGroupsService)
            : base(configurationService, ServiceConfigurationName, initializationEnabled: true)
        {
            _repositoriesStorage = repositoriesStorage;
            _repositoryFactory = repositoryFactory;
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _encryptionKeyService = encryptionKeyService;
            _backupHelper = backupHelper;
            _cloudService = cloudService;
            _agentsGroupsService = agentsGroupsService;

            // Per-repository settings are kept in this child namespace, apart from the service's
            // own configuration section that the base class handles.
            _repositoriesConfigurationService = configurationService.OpenChildNamespace(BackupChildNamespaceName);
        }

        public IDictionary<Guid, IBackupRepository> Repositories
        {
            // ToDictionary builds a new dictionary on every call, so adding or removing entries in
            // the result does not change the registered set; the repository objects themselves are
            // shared.
            get { return _repositoriesStorage.BackupRepositories.ToDictionary(x => x.Key, x => x.Value); }
        }

        public AgentInfoSummaryCollection GetBackupAgents(Guid repositoryId)
        {
            // The dictionary indexer throws KeyNotFoundException when no repository has this id.
            return Repositories[repositoryId].AgentsGroupInfo.Agents;
        }

        public void SetConfiguration(Guid id, BackupRepositoryConfiguration configuration)
        {
            // Overwrites the saved setting for this id only; the repository object already in
            // storage is not rebuilt from it.
            _repositoriesConfigurationService.WriteSingleSetting(id.ToString(), configuration);
        }

        public virtual void Create(BackupRepositoryConfiguration configuration)
        {
            EnsureInitialized();

            // Reads the manifests of each location; a location given twice becomes an
            // InvalidBackupTargetException for duplicated segments.
            var locationsManifests = CreateLocationsDictionary(configuration.Locations);
            VerifyLocationsDictionary(locationsManifests);
            // The locations are replaced by their ordered, de-duplicated form before the factory
            // and the saved setting see them, so both keep that order.
            configuration.Locations = OrderLocations(locationsManifests);

            // The id is not part of the configuration; it becomes both the repository id and the
            // key of its saved setting.
            var id = Guid.NewGuid(); // Now, it is not configurable

            var newRepository = _repositoryFactory.Create(configuration, id);

            SetConfiguration(id, configuration);

            RegisterRepository(newRepository);
            AddGroup(id, configuration.Name);

            // Runs after the repository is registered and its setting saved, so an exception while
            // importing keys leaves those in place.
            ImportKeys(configuration.Locations);

            // The mount event is not raised here; it comes from the job's Ended handler, and only
            // when the job succeeds.
            StartMaintainRepositoryJob(id, forNewlyCreatedRepository: false);

            _eventGenerator.GenerateEvent<BackupRepositoryCreatedEvent, RepositoryEventDetailsInfo>(
                new RepositoryEventDetailsInfo(newRepository.Id, newRepository.Name));
        }

        /// <summary>
        /// Runs the same checks Create does but builds nothing; a bad set of locations surfaces as
        /// InvalidBackupTargetException.
        /// </summary>
        public void VerifyLocations(BackupLocationCollection locations)
        {
            var locationsManifests = CreateLocationsDictionary(locations);
            VerifyLocationsDictionary(locationsManifests);
        }

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once loaded, and the second
        /// test inside the lock stops two racing callers from loading the repositories twice.
        /// </summary>
        public override void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            lock (_initializeLock)
            {
                if (_isInitialized)
                {
                    return;
                }

                // Base initialization runs before the repositories are loaded. If either step
                // throws, the flag stays false and the next call tries again.
                base.Initialize();

                LoadRepositories();

                _isInitialized = true;
            }
        }

        public void Delete(Guid id)
        {
            // A missing id is only logged at debug level and no exception is thrown, so deleting
            // twice is harmless.
            EnsureInitialized();

            IBackupRepository toDelete;
            if (_repositoriesStorage.BackupRepositories.TryGetValue(id, out toDelete))
            {
                // The repository is unmounted before it is removed from storage, from its saved
                // setting and from the agents groups. The deleted event uses the name captured
                // from the object.
                toDelete.Unmount();
                _repositoriesStorage.Delete(id);
                _repositoriesConfigurationService.DeleteSingleSetting(id.ToString());
                RemoveGroup(id);
                _eventGenerator.GenerateEvent<BackupRepositoryDeletedEvent, RepositoryEventDetailsInfo>(
                    new RepositoryEventDetailsInfo(toDelete.Id, toDelete.Name));
            }
            else
            {
                Logger.Debug("Backup repository id '{0}' does not exist so cannot be deleted. Watch yourself", id);
            }
        }

        public void Mount(Guid id)
        {
            EnsureInitialized();
            // Mounting only queues a maintenance job for the id; the mount event follows if that
            // job succeeds.
            StartMaintainRepositoryJob(id, forNewlyCreatedRepository: false);
        }

        public void Unmount(Guid id)
        {
            EnsureInitialized();
            
            var repository = _repositoriesStorage.BackupRepositories[id];
            UnmountInternal(repository);

            _eventGenerator.GenerateEvent<BackupRepositoryUnmountEvent, RepositoryEventDetailsInfo>(
                new RepositoryEventDetailsInfo(repository.Id, repository.Name));
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "No")]
        public static ILogger GetBackupLogger()
        {
            // Takes the class logger's name and prefixes it, so a logger named "X" gives a backup
            // logger named "Backup.X".
            var baseLogger = LoggerFactory.Instance.GetCurrentClassLogger().Name;
            return LoggerFactory.Instance.GetLogger("Backup." + baseLogger);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Don't throw in dispose")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each repository is unmounted in its own try block, so one failure is logged and
                // the rest are still unmounted before the base class disposes.
                foreach (var pair in _repositoriesStorage.BackupRepositories)
                {
                    try
                    {
                        UnmountInternal(pair.Value);
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorException(e, "Failed to unmount O3E repository name '{0}' id '{1}'", pair.Value.Name, pair.Value.Id);
                    }
                }
            }

            base.Dispose(disposing);
        }

        protected override void ApplyConfiguration(
            BackupRepositoryServiceConfiguration oldConfiguration, 
            BackupRepositoryServiceConfiguration newConfiguration)
        {
            // Do nothing for now
        }

        private void RegisterRepository(IBackupRepository repository)
        {
            _repositoriesStorage.Add(repository);
        }

        private static void UnmountInternal(IBackupRepository repository)
        {
            repository.Unmount();
        }

        private void StartMaintainRepositoryJob(Guid repositoryId, bool forNewlyCreatedRepository)
        {
            // A light maintenance pass: no full check and no refresh of the recovery points cache.
            var maintainRepositoryRequest = new MaintainRepositoryJobRequest
            {
                RepositoryId = repositoryId,
                PerformFullCheck = false,
                IsNewlyCreatedRepository = forNewlyCreatedRepository,
                RefreshRecoveryPointsCache = false
            };

            // The handler captures repositoryId so the event names the repository this job was
            // queued for.
            _backgroundJobService
                .PushJobToStart(maintainRepositoryRequest)
                .Ended += (_, args) => GenerateBackupRepositoryMountEvent(args, repositoryId);
        }

        private void GenerateBackupRepositoryMountEvent(BackgroundJobEventArgs args, Guid repositoryId)
        {
            // Only a Success status raises the mount event; any other ending status raises
            // nothing.
            if (args.Info.Status == Replay.Reporting.Contracts.JobStatus.Success)
            {
                // The name is looked up when the job ends, so the repository must still be
                // registered at that point.
                _eventGenerator.GenerateEvent<BackupRepositoryMountEvent, RepositoryEventDetailsInfo>(
                new RepositoryEventDetailsInfo(repositoryId, Repositories[repositoryId].Name));
            }
        }

        private void LoadRepositories()
        {
            IDictionary<string, BackupRepositoryConfiguration> repositories;
            // The reader is disposed before any repository is built, so the factory calls happen
            // without it open.
            using (var reader = _repositoriesConfigurationService.GetReader())
            {
                repositories = reader.ReadAllSettings<BackupRepositoryConfiguration>();
            }

            foreach (var pair in repositories)
            {
                // Guid.Parse throws FormatException if a setting key is not a Guid string, and
                // that stops loading the remaining entries.
                var repositoryId = Guid.Parse(pair.Key);
                var repository = _repositoryFactory.Create(pair.Value, repositoryId);
                RegisterRepository(repository);
                AddGroup(repositoryId, pair.Value.Name);
            }
        }

        /// <summary>
        /// Sorts by core id, then segment id, and keeps each location once. Example: A holds (core
        /// c1, segment 1) and B holds (c1, 0) and (c2, 0); the sorted tuples give B, A, B, and the
        /// HashSet removes the repeated B.
        /// </summary>
        private static BackupLocationCollection OrderLocations(IDictionary<BackupLocation, BackupManifestCollection> locationsManifests)
        {
            var list = new List<Tuple<Guid, int, BackupLocation>>();
            foreach (var pair in locationsManifests)
            {
                foreach (var manifest in pair.Value)
                {
                    list.Add(new Tuple<Guid, int, BackupLocation>(manifest.Info.CoreId, manifest.Segment.Id, pair.Key));
                }
            }

            var locationsCollection = list.OrderBy(core => core.Item1)
                      .ThenBy(segment => segment.Item2)
                      .Select(location => location.Item3);

            var toOrderedCollection = new HashSet<BackupLocation>(locationsCollection);
            var result = new BackupLocationCollection(toOrderedCollection.ToList());
            return result;
        }

        private void AddGroup(Guid repositoryId, string repositoryName)
        {
            _agentsGroupsService.AddBackupGroup(repositoryId, repositoryName);
        }

        /// <summary>
        /// Per location, it requires at least one segment, at least one manifest and a version that
        /// is not rejected. Across all locations, every incomplete epoch item must equal a complete
        /// one, and the segment ids must run from 0 with no gap.
        /// </summary>
        private void VerifyLocationsDictionary(IDictionary<BackupLocation, BackupManifestCollection> locationsManifests)
        {
            var segments = new SortedSet<int>();
            var epochItemInfosHave = new HashSet<BackupEpochItemInfo>();
            var epochItemInfosExpect = new HashSet<BackupEpochItemInfo>();
            foreach (var pair in locationsManifests)
            {
                var diskLayoutHelper = _diskLayoutHelperFactory.Create(pair.Key);

                if (!diskLayoutHelper.Segments.Any())
                {
                    throw new InvalidBackupTargetException(SafeFormatter.Format(
                        BackupLocalization.Culture,
                        BackupLocalization.ThereAreNoSegments,
                        pair.Key.GetFullPath(_cloudService)));
                }

                var epochItemInfos = diskLayoutHelper.GetItemInfos(default(Guid), null).ToList();
                epochItemInfosHave.AddRange(epochItemInfos.Where(x => x.IsIncomplete));
                epochItemInfosExpect.AddRange(epochItemInfos.Where(x => !x.IsIncomplete));

                var manifest = pair.Value;

                if (!manifest.Any())
                {
                    throw new InvalidBackupTargetException(SafeFormatter.Format(
                        BackupLocalization.Culture,
                        BackupLocalization.ThereAreNoManifests,
                        pair.Key.GetFullPath(_cloudService)));
                }

                // Any manifest with the V5VmMigrationsSupport backup version marks the location
                // for rejection.
                var isFinalVersion = manifest.Any(x => x.Info.BackupVersion == BackupVersion.V5VmMigrationsSupport);

                var firstEpochItemInfo = epochItemInfos.FirstOrDefault();
                // For other versions, it reads the volume image summary of the first epoch item
                // only. If that summary cannot be deserialized or its file is missing, the
                // location is rejected as well.
                if (firstEpochItemInfo != null && !isFinalVersion)
                {
                    try
                    {
                        diskLayoutHelper.ReadObject<VolumeImageBackupSummary>(diskLayoutHelper.GetAgentEpochVolumeImageInfoPath(
                            firstEpochItemInfo.SegmentNumber, 
                            firstEpochItemInfo.CoreId, 
                            firstEpochItemInfo.AgentId, 
                            firstEpochItemInfo.TevoGuid, 
                            firstEpochItemInfo.EpochNumber));
                    }
                    catch (SerializationException)
                    {
                        isFinalVersion = true;
                    }
                    catch (FileNotFoundException)
                    {
                        isFinalVersion = true;
                    }
                }

                if (isFinalVersion)
                {
                    throw new InvalidBackupTargetException(SafeFormatter.Format(
                        BackupLocalization.Culture,
                        BackupLocalization.CannotMountArchiveInvalidVersion,
                        pair.Key.GetFullPath(_cloudService)));
                }

                // Segment ids from every location go into one set, so the gap check below covers
                // the whole repository.
                segments.AddRange(manifest.Select(x => x.Segment.Id));
            }

            // Example: segments {0,1,2} give Max 2 and Count 3, which passes, while {0,2} gives
            // Max 2 and Count 2, which fails. An empty set has Max 0 and Count 0, so no locations
            // at all also fails.
            if (!(epochItemInfosHave.All(epochItemInfosExpect.Contains) && segments.Max == segments.Count - 1))
            {
                throw new InvalidBackupTargetException(BackupLocalization.MissedBackupSegment);
            }
        }

        /// <summary>
        /// Walks each location, segment and core, and imports only keys whose ids are not known
        /// yet. Each imported id is added to the known list, so the same key found again in another
        /// segment or location is not read twice.
        /// </summary>
        private void ImportKeys(IEnumerable<BackupLocation> locations)
        {
            var keys = _encryptionKeyService.GetAllKeys().Select(x => x.Id).ToList();

            foreach (var location in locations)
            {
                var diskLayoutHelper = _diskLayoutHelperFactory.Create(location);

                foreach (var segment in diskLayoutHelper.Segments)
                {
                    foreach (var core in segment.Children.Value)
                    {
                        // Except also removes repeated ids within one core's list.
                        var newKeyIds = diskLayoutHelper.GetEncryptionKeyIds(segment.Number, core.Id).Except(keys);

                        foreach (var newKeyId in newKeyIds)
                        {
                            var keysPath = diskLayoutHelper.GetCoreInfoKeysPath(segment.Number, core.Id, newKeyId);

                            using (var reader = diskLayoutHelper.GetReader(keysPath, CancellationToken.None))
                            {
                                var expectedLength = reader.Length;
                                var bytes = new byte[expectedLength];

                                int read = 0;
                                // Stream reads may return fewer bytes than asked, so it loops
                                // until the buffer is full or a read returns zero or less.
                                while (read < bytes.Length)
                                {
                                    var thisRead = reader.Read(bytes, read, bytes.Length - read);
                                    if (thisRead <= 0)
                                    {
                                        break;
                                    }

                                    read += thisRead;
                                }

                                // A short read aborts the whole import with an IOException naming
                                // the key file path.
                                if (read < bytes.Length)
                                {
                                    throw new IOException(BackupLocalization.CouldNotCompletelyReadFileExceptionMessage + keysPath);
                                }

                                // The import runs with overwrite set, so an existing key with the
                                // same content is replaced instead of failing.
                                _encryptionKeyService.ImportKey(new SerializedExportedKey { Bytes = bytes }, overwite: true);
                                keys.Add(newKeyId);
                            }
                        }
                    }
                }
            }
        }

        private IDictionary<BackupLocation, BackupManifestCollection> CreateLocationsDictionary(BackupLocationCollection locations)
        {
            try
            {
                // ToDictionary throws ArgumentException for a repeated location, and that becomes
                // the duplicated-segments error. An ArgumentException thrown by GetBackupManifests
                // is mapped to the same error.
                return locations.ToDictionary(x => x, x => _backupHelper.GetBackupManifests(x));
            }
            catch (ArgumentException e)
            {
                throw new InvalidBackupTargetException(BackupLocalization.SegmentDuplications, e);
            }
        }

        private void EnsureInitialized()
        {
            // The unlocked test is only a shortcut; Initialize repeats it under its lock.
            if (!_isInitialized)
            {
                Initialize();
            }
        }

        private void RemoveGroup(Guid groupId)
        {
            // A missing group is skipped silently, so removing a repository whose group is already
            // gone does not throw.
            if (_agentsGroupsService.GroupsStorage.Groups.ContainsKey(groupId))
            {
                IAgentsGroup groupToRemove = _agentsGroupsService.GroupsStorage.Groups[groupId];
                _agentsGroupsService.RemoveGroup(groupToRemove);
            }
        }

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
