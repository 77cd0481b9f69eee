/*
 * Manages the Core's DVM repositories as a configurable service. Open repositories live in the
 * shared repositories storage. Each repository that is opened, created or reconfigured is
 * registered with the maintenance manager and queued a MaintainRepositoryJobRequest. Changes to
 * the folders of existing files unmount the repository first and queue maintenance afterwards.
 * Startup opens the configured ids on a background task and tells the maintenance manager when all
 * have been tried. Backup saves copy the stored configurations, and a restore reopens only the
 * repositories it names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Keeps the Core's DVM repositories: opens the configured ones at start and has them
    /// maintained, creates, extends, reconfigures and deletes them, writes the repositories list
    /// into their data folders and saves and restores them with the Core's configuration.
    /// Each repository's configuration is kept under its id in the child namespace
    /// RepositoriesConfigurationName of the configuration.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "The service joins the repositories to the rest of the Core")]
    public class DvmRepositoryService : ConfigurableService<RepositoryServiceConfiguration>, IDvmRepositoryService
    {
        /// <summary>
        /// Passed to the base constructor as this service's configuration name.
        /// </summary>
        public const string ServiceConfigurationName = "RepositoryService";

        /// <summary>
        /// Used in two roles: as the child namespace that holds one setting per repository id, and
        /// as the object name under which repository configurations are written into and read from
        /// backup containers.
        /// </summary>
        protected const string RepositoriesConfigurationName = "Repositories";

        /// <summary>
        /// Names of the files that the dedupe engine keeps in the data folder of a repository file.
        /// </summary>
        public static readonly string[] DataFiles = Enum.GetNames(typeof(RepositoryDataConfigFile))
            .Select(x => "Repository." + x.ToLowerInvariant()).ToArray();

        /// <summary>
        /// Names of the files that the dedupe engine keeps in the metadata folder of a repository file.
        /// </summary>
        public static readonly string[] MetadataFiles = Enum.GetNames(typeof(RepositoryMetadataConfigFile))
            .Select(x => "Repository." + x.ToLowerInvariant()).ToArray();

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards the name check together with the Add in CreateNewRepository, and the removal of a
        /// repository's setting and storage entry in DeleteRepository.
        /// </summary>
        private readonly object _repositoriesLock = new object();
        /// <summary>
        /// Opened once in the constructor; every per-repository read, write, delete and subkey
        /// listing goes through it, and the repository factory receives it too.
        /// </summary>
        private readonly IConfigurationService _repositoriesConfigurationService;
        private readonly IDedupeVolumeManager _dedupeVolumeManager;
        private readonly IDvmRepositoryFactory _repositoryFactory;
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IServicesConfigurationBackupContainerFactory _servicesConfigurationBackupContainerFactory;
        private readonly IRepositoryServiceValidationHelper _repositoryServiceValidationHelper;
        private readonly IIOFacade _ioFacade;
        private readonly IDvmRepositoryConfigurationReaderWriter _repositoryConfigurationReaderWriter;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IRepositoriesStorage _repositoriesStorage;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IRepositoryServiceEventsRaiser _repositoryServiceEventsRaiser;
        private readonly IEventGenerator _eventGenerator;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IFreeSpaceRetrieverFactory _freeSpaceRetrieverFactory;
        private readonly IWin32 _win32;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        public DvmRepositoryService(
            IConfigurationService configurationService,
            IDedupeVolumeManager dedupeVolumeManager,
            IDvmRepositoryFactory repositoryFactory,
            INetworkShareMapper networkShareMapper,
            IServicesConfigurationBackupContainerFactory servicesConfigurationBackupContainerFactory,
            IRepositoryServiceValidationHelper repositoryServiceValidationHelper,
            IIOFacade ioFacade,
            IDvmRepositoryConfigurationReaderWriter repositoryConfigurationReaderWriter,
            IWhiteLabelingService whiteLabelingService,
            IRepositoriesStorage repositoriesStorage,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IBackgroundJobService backgroundJobService,
            IRepositoryServiceEventsRaiser repositoryServiceEventsRaiser,
            IEventGenerator eventGenerator,
            ICoreSettingsService coreSettingsService,
            IFreeSpaceRetrieverFactory freeSpaceRetrieverFactory,
            IWin32 win32,
            IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _repositoriesConfigurationService = configurationService.OpenChildNamespace(RepositoriesConfigurationName);
            _dedupeVolumeManager = dedupeVolumeManager;
            _repositoryFactory = repositoryFactory;
            _networkShareMapper = networkShareMapper;
            _servicesConfigurationBackupContainerFactory = servicesConfigurationBackupContainerFactory;
            _repositoryServiceValidationHelper = repositoryServiceValidationHelper;
            _ioFacade = ioFacade;
            _repositoryConfigurationReaderWriter = repositoryConfigurationReaderWriter;
            _whiteLabelingService = whiteLabelingService;
            _repositoriesStorage = repositoriesStorage;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _backgroundJobService = backgroundJobService;
            _repositoryServiceEventsRaiser = repositoryServiceEventsRaiser;
            _eventGenerator = eventGenerator;
            _coreSettingsService = coreSettingsService;
            _freeSpaceRetrieverFactory = freeSpaceRetrieverFactory;
            _win32 = win32;
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        protected IRepositoriesStorage RepositoriesStorage => _repositoriesStorage;

        /// <summary>
        /// Opens every configured repository in the background; each one then gets a maintenance
        /// job that mounts and checks it.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Ids are read on the caller's thread, so the maintenance manager learns at once
            // whether any DVM repository is expected, before the slow opening starts.
            var repositoryIds = ReadRepositoryIds();
            _repositoriesMaintenanceManager.SetExpectingDvmRepositories(repositoryIds.Any());
            // The task is not awaited here; LoadRepositories catches failures per repository and
            // signals completion in its finally block.
            Task.Factory.StartNew(() => LoadRepositories(repositoryIds));
        }

        public Task StartMaintainingRepositories()
        {
            // Reads the ids again at call time and opens each through the same path as startup,
            // returning the task so callers can wait on it.
            return Task.Factory.StartNew(() => LoadRepositories(ReadRepositoryIds())).IgnoreExceptions();
        }

        public virtual IDvmRepository CreateNewRepository(RepositorySpecification spec, ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            if (spec == null)
            {
                throw new ArgumentNullException("spec");
            }

            // Validation runs in this order: files present, a name given, then each file's folders
            // checked, and all of it happens before the lock is taken.
            if (fileSpecifications == null || fileSpecifications.Count == 0)
            {
                throw new RepositorySpecificationException(RepositoriesLocalization.CannotFindRepositoryFiles);
            }

            if (string.IsNullOrWhiteSpace(spec.Name))
            {
                throw new RepositorySpecificationException(RepositoriesLocalization.RepositoryNameIsRequiredField);
            }

            VerifyFileSpecifications(fileSpecifications);

            IDvmRepository repository;
            lock (_repositoriesLock)
            {
                // The name check and the Add share one lock, so two concurrent creations with the
                // same name cannot both pass the check.
                if (_repositoriesStorage.AllRepositories.FindByName(spec.Name) != null)
                {
                    throw new RepositorySpecificationException(SafeFormatter.Format(
                        RepositoriesLocalization.Culture, RepositoriesLocalization.DuplicatedRepositoryName, spec.Name));
                }

                var repositoryId = Guid.NewGuid();
                _logger.Info("Creating repository '{0}' ({1}) with {2} file(s)", spec.Name, repositoryId, fileSpecifications.Count);
                // The new repository gets the lowest volume id not used by an open repository,
                // e.g. 2 when ids 1 and 3 are taken.
                repository = _repositoryFactory.Create(repositoryId, _repositoriesConfigurationService, GetFreeVolumeId(), spec, fileSpecifications);
                _repositoriesStorage.Add(repository);
            }

            // Maintenance is queued outside the lock and flagged as a new repository.
            StartMaintenance(repository.Id, true);
            return repository;
        }

        public virtual void AddExistentRepositories(RepositoryConfigurations repositoryConfigurations)
        {
            if (repositoryConfigurations == null)
            {
                throw new ArgumentNullException("repositoryConfigurations");
            }

            // Each configuration replaces an open repository with the same id: that repository is
            // unmounted, removed from storage and disposed before the new configuration is written
            // and opened.
            foreach (var configuration in repositoryConfigurations.RepositoryConfigurationsCollection)
            {
                IDvmRepository existing;
                if (_repositoriesStorage.DvmRepositories.TryGetValue(configuration.Id, out existing))
                {
                    _logger.Info("Repository '{0}' is already open; its configuration is replaced", configuration.Specification.Name);
                    existing.Unmount();
                    _repositoriesStorage.Remove(configuration.Id);
                    existing.Dispose();
                }

                // Written first, so the namespace handed to Open holds this configuration under
                // its id.
                _repositoriesConfigurationService.WriteSingleSetting(configuration.Id.ToString(), configuration);
                var repository = _repositoryFactory.Open(_repositoriesConfigurationService, configuration.Id);
                _repositoriesStorage.Add(repository);
                StartMaintenance(repository.Id, false);
            }
        }

        public virtual void AppendFiles(IDvmRepository repo, ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            if (repo == null)
            {
                throw new ArgumentNullException("repo");
            }

            // A null or empty file list does nothing here, whereas CreateNewRepository rejects
            // one.
            if (fileSpecifications == null || fileSpecifications.Count == 0)
            {
                return;
            }

            VerifyFileSpecifications(fileSpecifications);
            repo.AppendFiles(fileSpecifications);
            // Refreshes the written repositories configuration so it includes the new files.
            WriteRepositoriesConfiguration();
        }

        public virtual void SetRepositoryFileSpecification(Guid repositoryFileId, RepositoryFileSpecification spec)
        {
            if (spec == null)
            {
                throw new ArgumentNullException("spec");
            }

            // Finds the owning repository by scanning the file configurations of every open
            // repository for the file id; an unknown id throws ArgumentException before anything
            // is unmounted.
            var repository = _repositoriesStorage.DvmRepositories.Values
                .FirstOrDefault(x => x.Configuration.FileConfigurations.Any(f => f.Id == repositoryFileId));
            if (repository == null)
            {
                throw new ArgumentException(RepositoriesLocalization.CouldNotFindRepositoryFile, "repositoryFileId");
            }

            // Validation also runs before the unmount, so a rejected specification leaves the
            // repository as it was.
            VerifyFileSpecifications(new[] { spec });

            // The file's folders can only change while the repository is unmounted.
            repository.Unmount();
            // The same id matched during the search above, so Single finds the file; it would
            // throw only if two files shared the id.
            var fileConfiguration = repository.Configuration.FileConfigurations.Single(f => f.Id == repositoryFileId);
            fileConfiguration.Specification = spec;
            // The changed specification is handed to UpdateConfiguration, and maintenance is then
            // queued as for an existing repository.
            repository.UpdateConfiguration();
            StartMaintenance(repository.Id, false);
        }

        public virtual void UpdateRepositoriesDirectoriesPaths(Collection<RepositoryDirectory> directories, bool forceIfInvalidPath)
        {
            if (directories == null)
            {
                throw new ArgumentNullException("directories");
            }

            // With forceIfInvalidPath set, the UNC and reachability checks are skipped and the
            // paths are stored as given.
            if (!forceIfInvalidPath)
            {
                _repositoryServiceValidationHelper.ValidateDirectoriesForUncPaths(directories);
                // Every unreachable path is collected into one error, e.g. "D:\a, E:\b", rather
                // than failing on the first.
                var invalid = _repositoryServiceValidationHelper.GetDirectoriesWithInvalidPaths(directories).ToList();
                if (invalid.Any())
                {
                    _logger.Error("Unreachable repository paths: {0}", string.Join(", ", invalid.Select(x => x.Path)));
                    throw new RepositorySpecificationException(SafeFormatter.Format(RepositoriesLocalization.Culture, RepositoriesLocalization.SpecifiedLocalPathsAreUnreachable, string.Join(", ", invalid.Select(x => x.Path))));
                }
            }

            // Grouping by repository means each repository is unmounted, updated and queued for
            // maintenance once, however many of its folders change; an unknown repository id is
            // logged and skipped.
            foreach (var group in directories.GroupBy(x => x.RepositoryGuid))
            {
                IDvmRepository repository;
                if (!_repositoriesStorage.DvmRepositories.TryGetValue(group.Key, out repository))
                {
                    _logger.Warn("Repository {0} named by a new directory path is not known", group.Key);
                    continue;
                }

                repository.Unmount();
                foreach (var directory in group)
                {
                    var file = repository.Configuration.FileConfigurations.FirstOrDefault(x => x.Id == directory.FileConfigurationId);
                    // A directory that names a file id the repository does not have is ignored
                    // without a message.
                    if (file == null)
                    {
                        continue;
                    }

                    // Any type other than Data is taken as the metadata path.
                    if (directory.PathType == RepositoryDirectoryType.Data)
                    {
                        file.Specification.DataPath = directory.Path;
                    }
                    else
                    {
                        file.Specification.MetadataPath = directory.Path;
                    }

                    // Credentials are copied from every directory entry, so when a file's data and
                    // metadata entries carry different credentials, the entry processed last wins.
                    file.Specification.NetworkUserName = directory.NetworkUserName;
                    file.Specification.NetworkPassword = directory.NetworkPassword;
                }

                repository.UpdateConfiguration();
                StartMaintenance(repository.Id, false);
            }
        }

        public void DeleteRepository(IDvmRepository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }

            _logger.Info("Deleting repository '{0}' ({1})", repository.Name, repository.Id);
            // The start event is raised before anything changes, so listeners still see the
            // repository in place.
            _repositoryServiceEventsRaiser.OnDeletingRepositoryStarted(new DeleteRepositoryStartedEventArgs { RepositoryId = repository.Id });

            // Only a mounted or mounting repository is unmounted; any other status goes straight
            // to cleanup.
            if (repository.Status == RepositoryStatus.Mounted || repository.Status == RepositoryStatus.Mounting)
            {
                repository.Unmount();
            }

            // The repository's maintenance entry is dropped before its configuration and storage
            // entry.
            _repositoriesMaintenanceManager.DeleteRepositoryMaintenanceEvent(repository.Id);

            // The setting and the storage entry are removed together under the lock that also
            // guards name checks in CreateNewRepository.
            lock (_repositoriesLock)
            {
                _repositoriesConfigurationService.DeleteSingleSetting(repository.Id.ToString());
                _repositoriesStorage.Delete(repository.Id);
            }

            // Disposed last, once the storage no longer holds it.
            repository.Dispose();
        }

        public void WriteRepositoriesConfiguration()
        {
            _repositoryConfigurationReaderWriter.WriteRepositoriesConfiguration();
        }

        /// <summary>
        /// Lists the data and metadata folders of the repositories saved in the backup, each with
        /// whether it holds the repository's files.
        /// </summary>
        public RepositoryDirectoriesValidationResult ReadRepositoriesFromBackupLocation(ConfigurationBackupLocation backupLocation)
        {
            // Each file contributes two entries, its data folder and its metadata folder, keyed by
            // the RepositoryDirectory with the result of IsDirectoryForRepositoryValid as value;
            // e.g. a repository with two files yields four entries.
            var result = new RepositoryDirectoriesValidationResult();
            var configurations = ReadRepositoryConfigurationsFromBackup(backupLocation);
            foreach (var configuration in configurations.RepositoryConfigurationsCollection)
            {
                foreach (var file in configuration.FileConfigurations)
                {
                    foreach (var directory in GetDirectories(configuration, file))
                    {
                        result.Directories[directory] = _repositoryServiceValidationHelper.IsDirectoryForRepositoryValid(directory, true);
                    }
                }
            }

            return result;
        }

        public override void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Only ids whose stored setting reads back as a configuration are included; any other
            // id is left out of the backup.
            base.SaveConfiguration(servicesConfigurationBackupContainer);

            var repositoryConfigurations = new RepositoryConfigurations();
            foreach (var configuration in ReadRepositoryConfigurationsFromSettings())
            {
                repositoryConfigurations.RepositoryConfigurationsCollection.Add(configuration);
            }

            servicesConfigurationBackupContainer.WriteObject(repositoryConfigurations, RepositoriesConfigurationName);
        }

        /// <summary>
        /// Repositories are restored only by the overload that names them.
        /// </summary>
        public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            base.RestoreConfiguration(servicesConfigurationBackupContainer);
        }

        public void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer, RepositoryConfigurations repositoryConfigurations)
        {
            base.RestoreConfiguration(servicesConfigurationBackupContainer);

            // There is nothing to reopen when the caller names no repositories.
            if (repositoryConfigurations == null || !repositoryConfigurations.HasConfigurations)
            {
                return;
            }

            // The backup's own saved list; a backup without one counts as empty, and every named
            // repository is then taken as given.
            var repositoryConfigurationsFromSettings = servicesConfigurationBackupContainer.ReadObject<RepositoryConfigurations>(RepositoriesConfigurationName)
                                                       ?? new RepositoryConfigurations();
            var changedRepositories = CreateListOfChangedRepositoryConfigurations(repositoryConfigurationsFromSettings, repositoryConfigurations);
            var toOpen = new RepositoryConfigurations();
            foreach (var configuration in changedRepositories)
            {
                toOpen.RepositoryConfigurationsCollection.Add(configuration);
            }

            // Goes through AddExistentRepositories, so any of these that is already open is
            // replaced, and each one gets maintenance.
            AddExistentRepositories(toOpen);
        }

        /// <summary>
        /// The repositories saved in the backup that the restore names, with the folders the
        /// restore gives them.
        /// </summary>
        protected virtual IList<RepositoryConfiguration> CreateListOfChangedRepositoryConfigurations(RepositoryConfigurations repositoryConfigurationsFromSettings, RepositoryConfigurations repositoryConfigurations)
        {
            var result = new List<RepositoryConfiguration>();
            if (repositoryConfigurations == null || !repositoryConfigurations.HasConfigurations)
            {
                return result;
            }

            foreach (var requested in repositoryConfigurations.RepositoryConfigurationsCollection)
            {
                // A requested repository missing from the backup is taken exactly as requested.
                var saved = repositoryConfigurationsFromSettings.RepositoryConfigurationsCollection.FirstOrDefault(x => x.Id == requested.Id);
                if (saved == null)
                {
                    result.Add(requested);
                    continue;
                }

                // For a repository found in the backup, its saved configuration is kept and only
                // the data and metadata paths of the files the request names are overridden; a
                // null path in the request keeps the saved one, e.g. a new DataPath with
                // MetadataPath null changes only the data folder. Files in the request that the
                // backup lacks are not added.
                foreach (var file in saved.FileConfigurations)
                {
                    var requestedFile = requested.FileConfigurations.FirstOrDefault(x => x.Id == file.Id);
                    if (requestedFile != null && requestedFile.Specification != null)
                    {
                        file.Specification.DataPath = requestedFile.Specification.DataPath ?? file.Specification.DataPath;
                        file.Specification.MetadataPath = requestedFile.Specification.MetadataPath ?? file.Specification.MetadataPath;
                    }
                }

                result.Add(saved);
            }

            return result;
        }

        protected override RepositoryServiceConfiguration CreateDefaultConfiguration()
        {
            return new RepositoryServiceConfiguration();
        }

        protected override void CheckConfigurationIsValid(RepositoryServiceConfiguration configuration)
        {
            // Cache paths are validated only when all three are set; a configuration with any of
            // them empty passes without a check.
            if (configuration != null
                && !string.IsNullOrEmpty(configuration.PrimaryCachePath)
                && !string.IsNullOrEmpty(configuration.SecondaryCachePath)
                && !string.IsNullOrEmpty(configuration.CacheMetadataPath))
            {
                _repositoryServiceValidationHelper.ValidateDedupeCachePathsConfiguration(configuration);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ToList copies the repositories first, so changes to the storage do not affect
                // the loop; only mounted ones are unmounted, and a RepositoryException from one is
                // logged so the rest are still unmounted, while other exception types propagate.
                foreach (var repository in _repositoriesStorage.DvmRepositories.Values.ToList())
                {
                    try
                    {
                        if (repository.Status == RepositoryStatus.Mounted)
                        {
                            repository.Unmount();
                        }
                    }
                    catch (RepositoryException ex)
                    {
                        _logger.WarnException(ex, "Unable to unmount repository '{0}'", repository.Name);
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Splits the specifications into local and network ones and validates each group with its
        /// own check, skipping the check for an empty group.
        /// </summary>
        private void VerifyFileSpecifications(ICollection<RepositoryFileSpecification> fileSpecifications)
        {
            var network = fileSpecifications.Where(x => x.IsNetworkSpecification).ToList();
            var local = fileSpecifications.Where(x => !x.IsNetworkSpecification).ToList();
            if (local.Any())
            {
                _repositoryServiceValidationHelper.VerifyLocalRepositoryFilesSpecification(local);
            }

            if (network.Any())
            {
                _repositoryServiceValidationHelper.VerifyNetworkRepositoryFilesSpecification(network);
            }
        }

        private IList<Guid> ReadRepositoryIds()
        {
            var ids = new List<Guid>();
            // Each subkey of the repositories namespace is expected to be a repository id; a name
            // that does not parse as a Guid is logged and left out.
            foreach (var name in _repositoriesConfigurationService.GetSubkeyNames())
            {
                Guid id;
                if (Guid.TryParse(name, out id))
                {
                    ids.Add(id);
                }
                else
                {
                    _logger.Warn("Repository configuration '{0}' does not have a repository id as its name and is skipped", name);
                }
            }

            return ids;
        }

        private IEnumerable<RepositoryConfiguration> ReadRepositoryConfigurationsFromSettings()
        {
            // Lazy: each configuration is read as the caller enumerates, and an id whose setting
            // is missing or null is skipped.
            foreach (var id in ReadRepositoryIds())
            {
                RepositoryConfiguration configuration;
                if (_repositoriesConfigurationService.TryReadSingleSetting(id.ToString(), out configuration) && configuration != null)
                {
                    yield return configuration;
                }
            }
        }

        private RepositoryConfigurations ReadRepositoryConfigurationsFromBackup(ConfigurationBackupLocation backupLocation)
        {
            // The backup is opened and closed here, and this service's container inside it is
            // looked up by this instance's runtime type; a backup with no saved list gives an
            // empty one.
            using (var backupContainer = _servicesConfigurationBackupContainerFactory.Open(backupLocation))
            using (var repositoryContainer = backupContainer.GetContainerForService(GetType()))
            {
                return repositoryContainer.ReadObject<RepositoryConfigurations>(RepositoriesConfigurationName) ?? new RepositoryConfigurations();
            }
        }

        private static IEnumerable<RepositoryDirectory> GetDirectories(RepositoryConfiguration configuration, RepositoryFileConfiguration file)
        {
            // Always two entries per file, data first and then metadata.
            yield return CreateDirectory(configuration, file, file.Specification.DataPath, RepositoryDirectoryType.Data);
            yield return CreateDirectory(configuration, file, file.Specification.MetadataPath, RepositoryDirectoryType.Metadata);
        }

        private static RepositoryDirectory CreateDirectory(RepositoryConfiguration configuration, RepositoryFileConfiguration file, string path, RepositoryDirectoryType type)
        {
            // RepositoryName is null when the configuration has no specification; the network
            // credentials come from the file's specification.
            return new RepositoryDirectory
            {
                Path = path,
                PathType = type,
                RepositoryGuid = configuration.Id,
                RepositoryName = configuration.Specification == null ? null : configuration.Specification.Name,
                FileConfigurationId = file.Id,
                NetworkUserName = file.Specification.NetworkUserName,
                NetworkPassword = file.Specification.NetworkPassword
            };
        }

        /// <summary>
        /// The lowest dedupe volume id from 1 up that no open repository uses.
        /// </summary>
        private byte GetFreeVolumeId()
        {
            // Volume ids of the repositories currently held in storage.
            var used = new HashSet<byte>(_repositoriesStorage.DvmRepositories.Values.Select(x => x.Configuration.VolumeId));
            // Id 0 is never handed out; the search covers 1 to 255, and when all 255 are in use
            // the call throws.
            for (int id = 1; id <= byte.MaxValue; id++)
            {
                if (!used.Contains((byte)id))
                {
                    return (byte)id;
                }
            }

            throw new RepositorySpecificationException(string.Format(
                CultureInfo.InvariantCulture, "All {0} dedupe volume ids are in use", byte.MaxValue));
        }

        private void StartMaintenance(Guid repositoryId, bool isNewlyCreated)
        {
            // The repository is marked as in maintenance before its job is queued.
            _repositoriesMaintenanceManager.SetMaintenanceRepositoryStarted(repositoryId);
            // Queues a light maintenance job with no full check and no recovery point cache
            // refresh; callers differ only in the new-repository flag.
            _backgroundJobService.PushJobToStart(new MaintainRepositoryJobRequest
            {
                RepositoryId = repositoryId,
                PerformFullCheck = false,
                IsNewlyCreatedRepository = isNewlyCreated,
                RefreshRecoveryPointsCache = false
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A repository that fails to open is logged and the others still open")]
        private void LoadRepositories(IEnumerable<Guid> repositoryIds)
        {
            try
            {
                foreach (var repositoryId in repositoryIds)
                {
                    // Each repository is opened in its own try, so a failing one is logged while
                    // the rest still open and get maintenance.
                    try
                    {
                        var repository = _repositoryFactory.Open(_repositoriesConfigurationService, repositoryId);
                        _repositoriesStorage.Add(repository);
                        StartMaintenance(repositoryId, false);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Unable to open repository {0}", repositoryId);
                    }
                }
            }
            finally
            {
                // Signalled in finally, so the maintenance manager hears that initialization is
                // done even when no repositories are configured or the id enumeration itself
                // throws.
                _repositoriesMaintenanceManager.SetAllDvmRepositoriesInitialized();
            }
        }
    }
}
