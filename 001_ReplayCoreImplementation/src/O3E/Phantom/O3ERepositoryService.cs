/*
 * Bridges the application's repository model to O3E Phantom repositories hosted on O3E servers: it
 * creates, opens, mounts, unmounts and deletes them, keeps one configuration setting per
 * repository keyed by its Guid string, and registers each live repository object in the shared
 * IRepositoriesStorage. Slow work such as creating, opening and maintaining a repository is queued
 * on the background job service as a request instead of running inline. Most public operations
 * call EnsureInitialized first, so base initialization runs lazily on first use and a stored
 * initialization error is rethrown wrapped in InvalidOperationException. Handlers for agent,
 * recovery-point and group-key events rewrite the core and agent records kept inside mounted
 * repositories. Static helpers walk storage groups and devices over an O3E session to find stored
 * core records, merge default and encrypted entries, and rename a core's root folder when the
 * current core takes over a repository.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Replay.Common.Contracts.Encryption;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Ioc;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.R3;
using Replay.Core.Contracts.Events.EventDefinitions.R3.R3Repository;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.MetadataCaching;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.O3E.Phantom.ServerManagement;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// A bridge between ``application::Repository`` & ``O3E.Phantom`` worlds
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "No, my code should be complicated. It makes me to look smarter")]
    [DependsOnService(typeof(AgentsService))]
    [DependsOnService(typeof(O3EServerService))]
    public class O3ERepositoryService : ConfigurableService<O3EServiceConfiguration>, IO3ERepositoryService
    {
        #region Fields

        /// <summary>
        /// Name handed to the base ConfigurableService; the service-level O3EServiceConfiguration,
        /// including WaitServiceToStartTimeoutMinutes, is read from under this name.
        /// </summary>
        public const string ServiceConfigurationName = "R3PhantomRepositoryService";

        /// <summary>
        /// Serves two purposes: it is the child configuration namespace holding one
        /// O3ERepositoryConfiguration per repository, and it is the object name used in
        /// configuration backups. SaveConfiguration, both RestoreConfiguration paths and
        /// ReadRepositoryConfigurationsFromBackupLocation must all use the same name, or backups
        /// written by one cannot be read by the others.
        /// </summary>
        protected const string O3EPhantomRepositoriesConfigurationName = "R3PhantomRepositories";

        /// <summary>
        /// When true, OpenExistingRepository also renames the core root on the encrypted storage
        /// group and device, and the job-ended rollback reverts that rename too; when false only
        /// the default device is touched.
        /// </summary>
        private readonly bool _isEncryptionEnabled;

        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICoreMetadataService _coreMetadataService;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly ILicenseService _licenseService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IConfigurationService _repositoriesConfigurationService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IRepositoriesStorage _repositoriesStorage;
        private readonly IO3ERepositoryFactory _repositoryFactory;
        private readonly IO3ESessionFactory _sessionFactory;
        private readonly IEventGenerator _eventGenerator;
        private readonly IO3EMetadataCachingServiceFactory _metadataCachingServiceFactory;
        private readonly IServicesConfigurationBackupContainerFactory _configurationBackupContainerFactory;
        private readonly IO3EServerService _serverService;

        /// <summary>
        /// Set only after base.Initialize returns without throwing. Initialize returns at once when
        /// it is set, and EnsureInitialized calls Initialize again on every call while it stays
        /// false.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Holds the exception from the most recent failed Initialize and is cleared by a
        /// successful one; EnsureInitialized wraps it as the inner exception of the
        /// InvalidOperationException it throws.
        /// </summary>
        private Exception _initializationError;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="O3ERepositoryService"/> class.
        /// </summary>
        /// <param name="repositoriesMaintenanceManager">The <see cref="IRepositoriesMaintenanceManager"/> instance.</param>
        /// <param name="configurationService">The configuration service.</param>
        /// <param name="repositoriesStorage">The repositories storage.</param>
        /// <param name="repositoryFactory">The repository factory.</param>
        /// <param name="backgroundJobService">The background job service.</param>
        /// <param name="eventGenerator"></param>
        /// <param name="sessionFactory">The session factory instance</param>
        /// <param name="metadataCachingServiceFactory">The caching service factory instance.</param>
        /// <param name="configurationBackupContainerFactory"></param>
        /// <param name="agentsServiceEventsProvider"></param>
        /// <param name="agentsProvider"></param>
        /// <param name="coreMetadataService"></param>
        /// <param name="licenseService"></param>
        /// <param name="recoveryPointsProvider"></param>
        /// <param name="coreSettingService"></param>
        /// <param name="serverService"></param>
        /// <param name="isEncryptionEnabled">Flag whether to enable encrypted device</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I worked hard to get this warning!")]
        public O3ERepositoryService(IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IConfigurationService configurationService,
            IRepositoriesStorage repositoriesStorage,
            IO3ERepositoryFactory repositoryFactory,
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            IO3ESessionFactory sessionFactory,
            IO3EMetadataCachingServiceFactory metadataCachingServiceFactory,
            IServicesConfigurationBackupContainerFactory configurationBackupContainerFactory,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IAgentsProvider agentsProvider,
            ICoreMetadataService coreMetadataService,
            ILicenseService licenseService,
            IRecoveryPointsProvider recoveryPointsProvider,
            ICoreSettingsService coreSettingService,
            IO3EServerService serverService,
            bool isEncryptionEnabled = false)
            : base(configurationService, ServiceConfigurationName, true)
        {
            // The assignment order in this constructor matters: _repositoriesConfigurationService
            // must be assigned before the SetExpectingO3ERepositories call below, because
            // InitializeOnCoreStarting reads repository settings through it while later fields
            // such as _serverService are still null.
            _isEncryptionEnabled = isEncryptionEnabled;
            _configurationBackupContainerFactory = configurationBackupContainerFactory;
            _repositoryFactory = repositoryFactory;
            _backgroundJobService = backgroundJobService;
            _repositoriesStorage = repositoriesStorage;
            // Repository configurations live in their own child namespace, apart from the
            // service's own settings, so reading all settings there yields only repository
            // entries.
            _repositoriesConfigurationService = configurationService.OpenChildNamespace(O3EPhantomRepositoriesConfigurationName);
            _eventGenerator = eventGenerator;
            _sessionFactory = sessionFactory;
            _initializationError = null;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            // RepositoryMaintainedHandler has an empty body, so this subscription has no effect of
            // its own; it is removed again in Dispose(true).
            _repositoriesMaintenanceManager.RepositoryMaintained += RepositoryMaintainedHandler;
            // Tells the maintenance manager whether O3E repositories should be expected.
            // InitializeOnCoreStarting returns true only when at least one repository setting
            // exists and reading the settings does not throw; LoadRepositories later reports
            // completion through SetAllO3ERepositoriesInitialized.
            _repositoriesMaintenanceManager.SetExpectingO3ERepositories(InitializeOnCoreStarting());
            _metadataCachingServiceFactory = metadataCachingServiceFactory;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
            _agentsProvider = agentsProvider;
            _coreMetadataService = coreMetadataService;
            _coreSettingsService = coreSettingService;
            _licenseService = licenseService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _serverService = serverService;

            // These handlers keep agent records inside mounted repositories current; every
            // subscription made here is removed in Dispose(true), and the handlers may run on
            // whatever thread raises the event.
            _agentsServiceEventsProvider.AgentAdded += OnAgentAdded;
            _agentsServiceEventsProvider.AgentDeleting += OnAgentDeleting;
            _agentsServiceEventsProvider.AgentConverted += OnAgentConverted;
            _recoveryPointsProvider.RecoveryPointAdded += OnRecoveryPointAdded;
            _recoveryPointsProvider.RecoveryPointDeleted += OnRecoveryPointDeleted;
            _licenseService.GroupKeyHasBeenChanged += OnGroupKeyChanged;
        }

        #region IRepositoryService interface members
        /// <summary>
        /// Raised from Initialize after a successful base initialization, with the service already
        /// marked initialized.
        /// </summary>
        public event EventHandler ServiceInitializationSucceeded;
        /// <summary>
        /// Raised from Initialize when base initialization throws; the exception is passed inside
        /// ErrorEventArgs and is not rethrown there.
        /// </summary>
        public event ErrorEventHandler ServiceInitializationFailed;

        /// <summary>
        /// Assigned from outside after construction. Delete calls it without checking it for null,
        /// so it must be set before Delete is used.
        /// </summary>
        [Core.Contracts.Utilities.ExternalDependency]
        public IRepositoryServiceEventsRaiser RepositoryServiceEventsRaiser { get; set; }

        [Core.Contracts.Utilities.ExternalDependency]
        public IO3EServerStatusObserverFactory O3ERepositoryStatusObserverFactory { get; set; }

        /// <summary>
        /// Each access builds a new dictionary from the storage's O3E repositories, so the caller
        /// enumerates a copy; Dispose iterates over such a copy while unmounting.
        /// </summary>
        public IDictionary<Guid, IO3ERepository> Repositories => _repositoriesStorage.O3EPhantomRepositories.ToDictionary(x => x.Key, x => x.Value);

		/// <summary>
		/// Exposes the shared storage to derived classes; the same instance backs Repositories and
		/// every lookup by id in this class.
		/// </summary>
		protected IRepositoriesStorage RepositoriesStorage => _repositoriesStorage;

		#region Public methods
		/// <summary>
		/// Runs its checks in a fixed order before queuing work: the name length, then any create
		/// or service-upgrade job already running for the host, then a duplicate name on the server
		/// for that host. UpdateConfiguration may then change the display name and assigns an Id if
		/// none is set. This method does not call EnsureInitialized, and it returns the queued job
		/// without waiting for it to finish.
		/// </summary>
		public virtual IO3EPhantomCreateRepositoryJob StartCreateO3ERepositoryJob(O3ERepositoryOverallConfiguration configuration)
		{
			ValidateRepositoryNameSuites(configuration.RepositorySpecification.DisplayName);
			VerifyCreateRepositoryIncompatibleJobsRunning(configuration.ServerConfiguration.HostName);
			CheckForRepositoryWithTheSameName(configuration.RepositorySpecification.DisplayName, configuration.ServerConfiguration.HostName);
			UpdateConfiguration(configuration);
			// IsDeployRequired is derived from the deployment session: a non-empty
			// DeploymentSessionGuid means a deployment is required, while Guid.Empty means the O3E
			// service is expected to be installed already.
			var request = new O3EPhantomCreateRepositoryJobRequest
			{
				O3ECredentials = configuration.ServerConfiguration.O3ECredentials,
				DeploymentSessionId = configuration.DeploymentSessionGuid,
				SecurityConfiguration = configuration.SecurityConfiguration,
				IsDeployRequired = configuration.DeploymentSessionGuid != Guid.Empty,
				ReinstallWithDataLossRequired = configuration.ReinstallWithDataLossRequired,
				ShouldLoadRecoveryPoints = configuration.ShouldLoadRecoveryPoints,
				ServerConfiguration = configuration.ServerConfiguration,
				RepositoryConfiguration = configuration.RepositorySpecification.ToConfiguration()
			};
			// The cast assumes the background job service answers this request type with an
			// IO3EPhantomCreateRepositoryJob; a different job type would make the cast throw
			// InvalidCastException.
			return (IO3EPhantomCreateRepositoryJob)_backgroundJobService.PushJobToStart(request);
		}

		/// <summary>
		/// Removes a repository from the service: the repository deletes its content and containers
		/// as requested, then the object and its setting are dropped locally and a disconnected or
		/// deleted event is generated. An unknown id is only logged.
		/// </summary>
		public void Delete(Guid id, bool deleteRepositoryContent, bool deleteContainers)
		{
			EnsureInitialized();
			// The start notification is raised before the id is checked, so it is also raised for
			// an id that turns out to be unknown.
			RepositoryServiceEventsRaiser.OnDeletingRepositoryStarted(new DeleteRepositoryStartedEventArgs { RepositoryId = id });
			if (_repositoriesStorage.O3EPhantomRepositories.ContainsKey(id))
			{
				var repository = (IO3ERepositoryInternal)_repositoriesStorage.O3EPhantomRepositories[id];
				var repositoryName = repository.Name;
				TimeoutException ignoreExeption = null;

				try
				{
					// A TimeoutException here is held back so that the local removal below still
					// happens; any other exception leaves the method before the storage and the
					// setting are touched.
					repository.Delete(deleteRepositoryContent, deleteContainers);
				}
				catch (TimeoutException exc)
				{
					Logger.DebugException(exc, @"Failed to wait till all devices are removed from storage group. Repository will be deleted, though storage group will remain on server.");
					ignoreExeption = exc;
				}

				// Local state is removed from storage first and from settings second; after this
				// point the service no longer knows the repository, even when the timeout is
				// rethrown below.
				_repositoriesStorage.Delete(id);
				_repositoriesConfigurationService.DeleteSingleSetting(id.ToString());
				if (ignoreExeption != null)
				{
					// The held timeout is rethrown only after local removal, so the caller still
					// sees the failure, and in that case neither a disconnected nor a deleted
					// event is generated.
					throw ignoreExeption;
				}

				// Keeping both content and containers counts as a disconnect; asking to delete
				// either one counts as a delete. For example, deleteRepositoryContent false with
				// deleteContainers true generates R3RepositoryDeletedEvent.
				if (!deleteRepositoryContent && !deleteContainers)
				{
					_eventGenerator.GenerateEvent<R3RepositoryDisconnectedEvent, R3RepositoryEventDetailsInfo>(new R3RepositoryEventDetailsInfo(id, repositoryName));
				}
				else
				{
					_eventGenerator.GenerateEvent<R3RepositoryDeletedEvent, R3RepositoryEventDetailsInfo>(new R3RepositoryEventDetailsInfo(id, repositoryName));
				}
			}
			else
			{
				Logger.Debug("O3E repository id '{0}' does not exist so cannot be deleted. Watch yourself", id);
			}
		}

		/// <summary>
		/// Updates a repository's name and comment in the stored setting and on the live object;
		/// for a mounted repository it also rewrites core info and, when securityConfiguration is
		/// given, re-authenticates and replaces the security info. An event is generated in every
		/// case that reaches the end.
		/// </summary>
		public void SetConfiguration(Guid id, O3ERepositorySpecification configuration, O3ESecurityConfiguration securityConfiguration)
		{
			EnsureInitialized();
			var repository = _repositoriesStorage.O3EPhantomRepositories[id];

			// This check runs after the repository lookup above, so an id that is not in storage
			// fails before the name is validated.
			if (string.IsNullOrWhiteSpace(configuration.DisplayName))
			{
				throw new RepositorySpecificationException(RepositoriesLocalization.RepositoryNameIsRequiredField);
			}

			// Read-modify-write of the stored setting keeps its other fields, such as ServerId and
			// PathOnServer, while only DisplayName and Comment change; the live repository is
			// updated after the setting is written.
			var repositoryConfiguration = _repositoriesConfigurationService.ReadSingleSetting<O3ERepositoryConfiguration>(id.ToString());
			repositoryConfiguration.DisplayName = configuration.DisplayName;
			repositoryConfiguration.Comment = configuration.Comment;
			_repositoriesConfigurationService.WriteSingleSetting(id.ToString(), repositoryConfiguration);
			repository.SetRepositoryName(configuration.DisplayName);
			repository.Configuration.Comment = configuration.Comment;

			// Only a mounted repository has core info and security info written into it; for any
			// other status the new name and comment are saved in settings but nothing is written
			// into the repository.
			if (repository.Status == RepositoryStatus.Mounted)
			{
				try
				{
					WriteCoreInfo(repository);
					if (securityConfiguration != null)
					{
						var securityConfigurationUpdated = securityConfiguration as O3ESecurityConfigurationUpdated;
						// The passphrase that must match the security info currently stored in the
						// repository is StoredPassphrase for an O3ESecurityConfigurationUpdated
						// and Passphrase otherwise. Authentication has to succeed before
						// WriteCoreSecurityInfo replaces that info with new data encrypted under
						// securityConfiguration.Passphrase.
						var passphrase = securityConfigurationUpdated != null ? securityConfigurationUpdated.StoredPassphrase : securityConfiguration.Passphrase;
						var authenticator = new O3ERepositoryCoreAuthenticator(_licenseService);
						authenticator.Authenticate(repository.VolumeSnapshotRegistry.ReadCoreSecurityInfo(), passphrase);
						WriteCoreSecurityInfo(securityConfiguration, repository);
					}
				}
				catch (AggregateException ae)
				{
						// WriteCoreInfo and WriteCoreSecurityInfo catch and log their own
						// exceptions, so an AggregateException here comes from reading the
						// security info or from authentication. Only WriteProtection and DiskFull,
						// found as the base exception, are logged and swallowed; any other case is
						// rethrown and no settings-changed event is generated.
						var repositoryException = ae.GetBaseException() as O3EException;
						if (repositoryException != null && (repositoryException.ErrorCode == ErrorCode.WriteProtection || repositoryException.ErrorCode == ErrorCode.DiskFull))
						{
							var message = string.Format(CultureInfo.InvariantCulture, @"Failed to write Core info. Repository error code: {0}", repositoryException.ErrorCode);
							Logger.ErrorException(ae, message);
						}
						else
						{
							throw;
						}
				}
			}
			else
			{
				Logger.Info(@"An attempt was made to set security info for off-line repository.");
			}

			// Generated for mounted and unmounted repositories alike, using the repository name
			// after SetRepositoryName has run.
			_eventGenerator.GenerateEvent<R3RepositorySettingsChangedEvent, R3RepositoryEventDetailsInfo>(new R3RepositoryEventDetailsInfo(id, repository.Name));
		}

		public void Mount(Guid id)
		{
			EnsureInitialized();
			// Uses the static Mount with ignoreErrors set to false, so a mount failure reaches the
			// caller.
			Mount(_repositoriesStorage.O3EPhantomRepositories[id], false);
		}

		public void Unmount(Guid id)
		{
			EnsureInitialized();

			// Uses the static Unmount, which logs and calls repository.Unmount with no error
			// handling, so failures reach the caller.
			Unmount(_repositoriesStorage.O3EPhantomRepositories[id]);
		}

		public Task StartMaintainingRepositories()
		{
			// LoadRepositories runs on a task started by the default task factory;
			// LoadRepositories catches and logs its own exceptions and always signals completion
			// to the maintenance manager.
			return Task.Factory.StartNew(LoadRepositories).IgnoreExceptions();
		}

		/// <summary>
		/// Idempotent after success: once _isInitialized is set, later calls do nothing. After a
		/// failure the flag stays false, so the next call tries base.Initialize again.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch all exceptions to avoid entire process to crash")]
	    public override void Initialize()
		{
			if (_isInitialized)
			{
				return;
			}

			try
			{
				base.Initialize();
				// The flag is set and the old error cleared before the success event is raised, so
				// handlers already see an initialized service.
				_isInitialized = true;
				_initializationError = null;

			    ServiceInitializationSucceeded?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception exc)
			{
				// Failures are not thrown from here; they are stored for EnsureInitialized and
				// reported through ServiceInitializationFailed, so a caller of Initialize alone
				// has to check the event or the later EnsureInitialized result.
				_initializationError = exc;

				ServiceInitializationFailed?.Invoke(this, new ErrorEventArgs(exc));
			}
		}

		public IDictionary<string, O3ERepositoryConfiguration> GetRepositoryConfigurations()
		{
			// The reader is disposed once all settings are read; the result is keyed by setting
			// name, which is the repository Guid string written by CreateRepository and
			// RestoreConfiguration.
			using (var reader = _repositoriesConfigurationService.GetReader())
			{
				return reader.ReadAllSettings<O3ERepositoryConfiguration>();
			}
		}

		/// <summary>
		/// Answers whether any repository settings exist. Any exception while reading them, such as
		/// corrupted configuration, is logged and treated as "no repositories", so the constructor
		/// call that uses this never throws.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If configuration is corrupted, service should not be initialized")]
		public bool InitializeOnCoreStarting()
		{
			try
			{
				return GetRepositoryConfigurations().Count != 0;
			}
			catch (Exception exc)
			{
				var errorMessage = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.RepositoryConfigurationCorrupted);
				Logger.ErrorException(exc, errorMessage);
				return false;
			}
		}

		/// <summary>
		/// Looks up the repository by id and leaves the availability check entirely to its
		/// VerifyAvailability method.
		/// </summary>
		public void CheckAvailability(Guid repositoryId)
		{
			EnsureInitialized();
			var repository = _repositoriesStorage.O3EPhantomRepositories[repositoryId];
			repository.VerifyAvailability();
		}

		/// <summary>
		/// Creates and registers a repository on a server that is chosen or created from
		/// serverConfiguration; both arguments are changed in place (host name, machine name,
		/// server id). The name checks run before EnsureInitialized. The setting is written and the
		/// repository added to storage only after every check and server step has passed.
		/// </summary>
		public virtual IO3ERepository CreateRepository(O3ERepositoryConfiguration configuration, O3EServerConfiguration serverConfiguration)
		{
			ValidateRepositoryNameSuites(configuration.DisplayName);
			CheckForRepositoryWithTheSameName(configuration.DisplayName, serverConfiguration.HostName);
			EnsureInitialized();
			IO3EServer currentServer;
			// The host is normalized to an address before any server lookup: a local-host name
			// becomes the local IP when one is found and is kept as given otherwise; any other
			// host is resolved with GetIPAddress. MachineHostName is then resolved back from that
			// address.
			if (NetworkHelper.IsLocalHostStatic(serverConfiguration.HostName))
			{
				string localIp = NetworkHelper.GetLocalIPStatic();
				if (!string.IsNullOrEmpty(localIp))
				{
					serverConfiguration.HostName = localIp;
				}
			}
			else
			{
				serverConfiguration.HostName = NetworkHelper.GetIPAddress(serverConfiguration.HostName);
			}
			serverConfiguration.MachineHostName = NetworkHelper.GetHostName(serverConfiguration.HostName);
			_serverService.ValidateServerRestrictions(serverConfiguration.HostName);
            _serverService.ValidateRepositoryRestrictions(serverConfiguration.HostName);

			// A server is chosen in one of three ways: by a non-empty ServerId the server service
			// already knows, then by an existing server registered under the same address, and
			// otherwise a new server is created.
			if (serverConfiguration.ServerId != Guid.Empty && _serverService.Servers.ContainsKey(serverConfiguration.ServerId))
			{
				configuration.ServerId = serverConfiguration.ServerId;
				currentServer = _serverService.Servers[serverConfiguration.ServerId];
				// Credentials are compared without regard to case for both user name and password.
				// The stored ones are replaced only if the supplied user name is non-empty, the
				// supplied credentials connect and the stored ones no longer do; for example, when
				// both sets connect the stored credentials are kept.
				if (!string.Equals(serverConfiguration.O3EUserName, currentServer.Configuration.O3EUserName, StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(serverConfiguration.O3EPassword, currentServer.Configuration.O3EPassword, StringComparison.OrdinalIgnoreCase))
				{
					if (!string.IsNullOrEmpty(serverConfiguration.O3EUserName) && TestConnection(serverConfiguration.O3ECredentials, ignoreErrors: true))
					{
						if (!TestConnection(currentServer.Configuration.O3ECredentials, ignoreErrors: true))
						{
							currentServer.Configuration.O3EUserName = serverConfiguration.O3EUserName;
							currentServer.Configuration.O3EPassword = serverConfiguration.O3EPassword;

							currentServer.UpdateConfiguration();
						}
					}
				}
			}
			else if ((currentServer = _serverService.FindServerByHostName(serverConfiguration.HostName)) != null)
			{
				// Same credential rule as above, applied to a server found by address; the
				// repository takes that server's id because the caller supplied none the service
				// knows.
				configuration.ServerId = currentServer.Configuration.ServerId;
				if (!string.Equals(serverConfiguration.O3EUserName, currentServer.Configuration.O3EUserName, StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(serverConfiguration.O3EPassword, currentServer.Configuration.O3EPassword, StringComparison.OrdinalIgnoreCase))
				{
					if (!string.IsNullOrEmpty(serverConfiguration.O3EUserName) && TestConnection(serverConfiguration.O3ECredentials, ignoreErrors: true))
					{
						if (!TestConnection(currentServer.Configuration.O3ECredentials, ignoreErrors: true))
						{
							currentServer.Configuration.O3EUserName = serverConfiguration.O3EUserName;
							currentServer.Configuration.O3EPassword = serverConfiguration.O3EPassword;

							currentServer.UpdateConfiguration();
						}
					}
				}
			}
			else
			{
				// Called without ignoreErrors, so an unreachable server or bad credentials throw
				// here and no server record is created.
				TestConnection(serverConfiguration.O3ECredentials);
				// The new server gets a fresh id that is copied to both the server and the
				// repository configuration before CreateServer stores it.
				serverConfiguration.ServerId = Guid.NewGuid();
				configuration.ServerId = serverConfiguration.ServerId;

				_serverService.CreateServer(serverConfiguration, true);

				currentServer = _serverService.Servers[serverConfiguration.ServerId];
				// The new server's session is opened right away, before the repository is built on
				// top of it.
				currentServer.InitializeSession();
			}

			// The factory receives the repository configuration namespace, the metadata caching
			// factory and the chosen server; the setting is then written before the object is
			// added to storage.
			IO3ERepository repository = _repositoryFactory.Create(configuration, _repositoriesConfigurationService, _metadataCachingServiceFactory, currentServer);

			_repositoriesConfigurationService.WriteSingleSetting(configuration.Id.ToString(), configuration);
			_repositoriesStorage.Add(repository);
			return repository;
		}

		/// <summary>
		/// Checks credentials by opening a session and listing storage groups. Any exception is
		/// rethrown unless ignoreErrors is true, in which case it becomes false. EnsureInitialized
		/// runs first, so an initialization failure throws even when ignoreErrors is true.
		/// </summary>
		public bool TestConnection(O3ECredentials repositoryCredentials, bool ignoreErrors = false)
		{
			EnsureInitialized();
			try
			{
				using (var session = _sessionFactory.Create(repositoryCredentials))
				{
					session.GetStorageGroups();
				}
				return true;
			}
			catch (Exception)
			{
				if (!ignoreErrors)
				{
					throw;
				}
				return false;
			}
		}

		/// <summary>
		/// Base settings are saved first; then each stored repository setting is copied into an
		/// O3ERepositoryBackupConfiguration holding id, name, server id, low-level settings,
		/// concurrency limit, comment and path, and the whole set is written under the repositories
		/// name.
		/// </summary>
		public override void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
		{
			base.SaveConfiguration(servicesConfigurationBackupContainer);

			IDictionary<string, O3ERepositoryConfiguration> repositoryConfigurationsFromSettings;
			using (IConfigurationReader configurationReader = _repositoriesConfigurationService.GetReader())
			{
				repositoryConfigurationsFromSettings = configurationReader.ReadAllSettings<O3ERepositoryConfiguration>();
			}

			var repositoryConfigurations = new RepositoryConfigurations();
			foreach (KeyValuePair<string, O3ERepositoryConfiguration> repositoryConfiguration in repositoryConfigurationsFromSettings)
			{
				repositoryConfigurations.O3EPhantomRepositoryConfigurationsCollection.Add(new O3ERepositoryBackupConfiguration
				{
					Id = repositoryConfiguration.Value.Id,
					DisplayName = repositoryConfiguration.Value.DisplayName,
					ServerId = repositoryConfiguration.Value.ServerId,
					LowLevelConfiguration = repositoryConfiguration.Value.LowLevelConfiguration,
					MaxConcurrentOperations = repositoryConfiguration.Value.MaxConcurrentOperations,
					Comment = repositoryConfiguration.Value.Comment,
					PathOnServer = repositoryConfiguration.Value.PathOnServer
				});
			}

			servicesConfigurationBackupContainer.WriteObject(repositoryConfigurations, O3EPhantomRepositoriesConfigurationName);
		}

		public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
		{
		}

		/// <summary>
		/// Opens the backup at the given location and the container for this service's runtime
		/// type, reads the object stored under the repositories name and returns its collection;
		/// both containers are disposed before the caller enumerates the result.
		/// </summary>
		public IEnumerable<O3ERepositoryBackupConfiguration> ReadRepositoryConfigurationsFromBackupLocation(ConfigurationBackupLocation configurationBackupLocation)
		{
			using (IServicesConfigurationBackupContainer backupContainer = _configurationBackupContainerFactory.Open(configurationBackupLocation))
			{
				using (IServicesConfigurationBackupContainer repositoryContainer = backupContainer.GetContainerForService(this.GetType()))
				{
					var repositoryConfigurations = repositoryContainer.ReadObject<RepositoryConfigurations>(O3EPhantomRepositoriesConfigurationName);
					return repositoryConfigurations.O3EPhantomRepositoryConfigurationsCollection;
				}
			}
		}

		/// <summary>
		/// Lists every core record found on the server: each device of each storage group is
		/// scanned with the credentials chosen by the server service, and entries for the same core
		/// and repository are then merged.
		/// </summary>
		public O3ERepositoryStoredCoreInfoCollection GetStoredCoresInRepository(O3ECredentials credentials)
		{
			O3ECredentials repositoryCredentials = _serverService.GetCredentialsToUse(credentials);

			var repositoryInfoCollection = new O3ERepositoryStoredCoreInfoCollection();
			using (var session = _sessionFactory.Create(repositoryCredentials))
			{
				ForEachDevice(session, (sg, device) =>
				{
					// A device without the cores root directory holds no core records; it is
					// logged and skipped rather than treated as an error.
					string rootPath = O3EPath.BuildCoresRootDirectoryPath(device);
					if (!device.DirectoryExists(rootPath))
					{
						Logger.Debug(O3ELocalization.CoreRootWasNotFound, O3EPath.Combine(sg.Name, device.Name));
					}
					else
					{
						// Each device is read as a default device with no encrypted partner, so a
						// device in an encrypted storage group produces entries with an empty
						// Default path, which MergeSameRepositoryEncryptedStorage later joins with
						// the matching default entry.
						GetCoresInfoFromDevices(device, null, repositoryInfoCollection);
					}
				});
			}

			var result = MergeSameRepositoryEncryptedStorage(repositoryInfoCollection);
			return result;
		}

		/// <summary>
		/// Like the overload above, but looks only for the snapshots directory built from
		/// repositoryId on each device, so the result holds at most one merged entry per core and
		/// repository id pair found.
		/// </summary>
		public O3ERepositoryStoredCoreInfoCollection GetStoredCoreInRepository(O3ECredentials credentials, O3ERepositoryId repositoryId)
		{
			O3ECredentials repositoryCredentials = _serverService.GetCredentialsToUse(credentials);

			var repositoryInfoCollection = new O3ERepositoryStoredCoreInfoCollection();
			using (var session = _sessionFactory.Create(repositoryCredentials))
			{
				ForEachDevice(session, (sg, device) =>
				{
					string rootPath = O3EPath.BuildCoresRootDirectoryPath(device);
					if (!device.DirectoryExists(rootPath))
					{
						Logger.Debug(O3ELocalization.CoreRootWasNotFound, O3EPath.Combine(sg.Name, device.Name));
					}
					else
					{
						// GetCoreInfo returns null when this device has no snapshots directory for
						// the id or no readable core info there.
						var coreInfo = GetCoreInfo(device, repositoryId);
						if (coreInfo != null)
						{
							repositoryInfoCollection.Add(coreInfo);
						}
					}
				});
			}

			var result = MergeSameRepositoryEncryptedStorage(repositoryInfoCollection);
			return result;
		}

		/// <summary>
		/// For a live repository, its registry's default and encrypted devices are read together by
		/// one retriever, so the entries already carry both paths and need no merge step.
		/// </summary>
		public O3ERepositoryStoredCoreInfoCollection GetStoredCoresInRepository(IO3ERepository repository)
		{
			EnsureInitialized();
			var fullRepositoryInfo = new O3ERepositoryStoredCoreInfoCollection();
			var repo = (IO3ERepositoryInternal)repository;
			var registry = (IO3EVolumeSnapshotRegistryInternal)repo.VolumeSnapshotRegistry;
			GetCoresInfoFromDevices(registry.DefaultDevice, registry.EncryptedDevice, fullRepositoryInfo);
			return fullRepositoryInfo;
		}

		/// <summary>
		/// Takes over a repository whose records are stored under coreIdToReplace: it finds the
		/// record, checks the name and ownership, authenticates the passphrase, renames the core
		/// root folder or folders to the current core id and queues an open job. If anything fails
		/// after a rename, or the job ends without the repository being registered, the renames are
		/// reverted. It returns the repository id used for the job.
		/// </summary>
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's not complex.")]
		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
		public virtual Guid OpenExistingRepository(
			Guid coreIdToReplace,
			Guid repositoryId,
			O3ERepositorySpecification configuration,
			O3ESecurityConfiguration securityConfiguration,
			O3EServerConfiguration serverConfiguration,
			bool forciblyTakeOwnership)
		{
			EnsureInitialized();
			// A missing or empty default path is replaced with a new O3ERepositoryPath, whose
			// default storage group and device names are then used for the renames below.
			if (configuration.PathOnServer == null || string.IsNullOrEmpty(configuration.PathOnServer.Default))
			{
				configuration.PathOnServer = new O3ERepositoryPath();
			}
			O3ECredentials connectionCredentials = _serverService.GetCredentialsToUse(serverConfiguration.O3ECredentials);

			var coreId = _coreMetadataService.GetCurrentBasic().Id;
			// A null result means no device holds readable core info for this core and repository
			// id pair, and the method stops before any rename is made.
			O3ERepositoryStoredCoreInfo storedCoreInfo = GetStoredCoreInRepository(connectionCredentials, O3ERepositoryId.Build(coreIdToReplace, repositoryId)).SingleOrDefault();
			if (storedCoreInfo == null)
			{
				string error = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.OpenRepositoryFailedDueToMetadataCorruption);
				throw new InvalidOperationException(error);
			}
			O3ERepositoryCoreInfo coreInfo = storedCoreInfo.CoreInfo;

			// For the uniqueness check, the caller's display name is used when given and the
			// stored repository name otherwise.
			string displayName = string.IsNullOrEmpty(configuration.DisplayName) ? coreInfo.RepositoryName : configuration.DisplayName;
			CheckForRepositoryWithTheSameName(displayName, serverConfiguration.HostName);

			// A repository marked online for a different core is refused unless
			// forciblyTakeOwnership is set. For example, with a stored CoreId A, a current core B,
			// Online true and no force, this throws; the same record with force proceeds to the
			// renames.
			if (coreInfo.Online && coreInfo.CoreId != coreId && !forciblyTakeOwnership)
			{
				var error = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.RepositoryUsedByAnotherCore);
				throw new O3ERepositoryIsUsedByAnotherCoreException(error);
			}

			// Re-reads the record and authenticates securityConfiguration.Passphrase against its
			// security info; an authentication failure propagates here. securityConfiguration must
			// not be null whenever a record exists.
			VerifySecurityConfiguration(coreIdToReplace, repositoryId, connectionCredentials, securityConfiguration);

			// These flags record which renames have completed, so the catch below reverts only
			// those.
			bool hasDefaultDeviceBeenRenamed = false;
			bool hasEncryptedDeviceBeenRenamed = false;

			O3ERepositoryPath pathOnServer = configuration.PathOnServer ?? new O3ERepositoryPath();
			try
			{
				try
				{
					using (var session = _sessionFactory.Create(connectionCredentials))
					{
						// Moves the core root on the default storage group and device from
						// coreIdToReplace to the current core id; a missing storage group or
						// device is skipped silently by RenameCoreRoot.
						RenameCoreRoot(coreIdToReplace, coreId, coreInfo.RepositoryId, session, pathOnServer.DefaultStorageGroupName(), pathOnServer.DefaultDeviceName());
						hasDefaultDeviceBeenRenamed = true;
						if (_isEncryptionEnabled)
						{
							RenameCoreRoot(coreIdToReplace, coreId, coreInfo.RepositoryId, session, pathOnServer.EncryptedStorageGroupName(), pathOnServer.EncryptedDeviceName());
							hasEncryptedDeviceBeenRenamed = true;
						}
					}
				}
				catch (O3EException o3EException)
				{
					// ObjectInUse is turned into O3ECannotOpenRepositoryException; every other O3E
					// error passes through unchanged. Both kinds then reach the outer catch, which
					// reverts completed renames.
					if (o3EException.ErrorCode == ErrorCode.ObjectInUse)
					{
						throw new O3ECannotOpenRepositoryException(O3ELocalization.OpenExistingFailedRepositoryInUse);
					}
					throw;
				}
				if (string.IsNullOrEmpty(configuration.DisplayName))
				{
					configuration.DisplayName = coreInfo.RepositoryName;
				}
				// The id and comment stored in the repository replace whatever the caller
				// supplied.
				configuration.Id = coreInfo.RepositoryId;
				configuration.Comment = coreInfo.RepositoryComment;
			}
			catch (Exception ex)
			{
				Logger.ErrorException(ex, "Error occurred during opening existing repository");
				// Rollback runs only if the default rename finished and the ids differ; with equal
				// ids RenameCoreRoot computes identical old and new paths and changes nothing, so
				// there is nothing to revert.
				if (hasDefaultDeviceBeenRenamed && coreId != coreIdToReplace)
				{
					Logger.Info("Reverting changes made by opening existing repository operation");
					using (var session = _sessionFactory.Create(connectionCredentials))
					{
						RenameCoreRoot(coreId, coreIdToReplace, coreInfo.RepositoryId, session, pathOnServer.DefaultStorageGroupName(), pathOnServer.DefaultDeviceName());
						if (hasEncryptedDeviceBeenRenamed)
						{
							RenameCoreRoot(coreId, coreIdToReplace, coreInfo.RepositoryId, session, pathOnServer.EncryptedStorageGroupName(), pathOnServer.EncryptedDeviceName());
						}
					}
				}
				throw;
			}

			// configuration.Id was set to the stored RepositoryId above, so a new Guid is used
			// only when that stored id is empty.
			var repositoryIdForCreate = configuration.Id != Guid.Empty ? configuration.Id : Guid.NewGuid();
			configuration.Id = repositoryIdForCreate;
			// From here on the stored repository name is used for the job and the event, whatever
			// display name the caller supplied; that name served only the uniqueness check above.
			configuration.DisplayName = coreInfo.RepositoryName;
			configuration.PathOnServer = pathOnServer;
			var request = new O3EPhantomCreateRepositoryJobRequest
			{
				OpenExisting = true,
				ShouldLoadRecoveryPoints = true,
				O3ECredentials = connectionCredentials,
				SecurityConfiguration = securityConfiguration,
				ServerConfiguration = serverConfiguration,
				RepositoryConfiguration = configuration.ToConfiguration()
			};

			var job = _backgroundJobService.PushJobToStart(request);
			// The open job runs asynchronously. When it ends, the renames are reverted if no
			// repository with the stored id has been registered in storage by then, whether the
			// job failed or simply did not register it.
			job.Ended += (sender, args) =>
				{
					// We can not produce here a non-materialized repository because of initalize job get data to recheck during repository materialization.
					if (!_repositoriesStorage.O3EPhantomRepositories.ContainsKey(coreInfo.RepositoryId))
					{
						using (var session2 = _sessionFactory.Create(connectionCredentials))
						{
							RenameCoreRoot(coreId, coreIdToReplace, coreInfo.RepositoryId, session2, pathOnServer.DefaultStorageGroupName(), pathOnServer.DefaultDeviceName());
							if (_isEncryptionEnabled)
							{
								RenameCoreRoot(coreId, coreIdToReplace, coreInfo.RepositoryId, session2, pathOnServer.EncryptedStorageGroupName(), pathOnServer.EncryptedDeviceName());
							}
						}
					}
				};

			// Generated as soon as the job is queued, before its outcome is known.
			_eventGenerator.GenerateEvent<R3RepositoryOpenedEvent, R3RepositoryEventDetailsInfo>(new R3RepositoryEventDetailsInfo(configuration.Id, configuration.DisplayName));

			return configuration.Id;
		}

		/// <summary>
		/// Restores settings from a backup container. Only backed-up repositories whose id also
		/// appears in repositoryConfigurations are restored, taking their ServerId from
		/// repositoryConfigurations. Servers referenced by those entries are removed before base
		/// settings are restored, and the repository settings are written after.
		/// </summary>
		public void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer, RepositoryConfigurations repositoryConfigurations)
		{
			// A null repositoryConfigurations, or one without O3E entries, skips all repository
			// handling, leaving only the base restore.
			bool hasO3EPhantomConfigurations = repositoryConfigurations != null && repositoryConfigurations.HasO3EPhantomConfigurations;
			IList<O3ERepositoryConfiguration> configurationsToRestore = null;

			if (hasO3EPhantomConfigurations)
			{
				var repositoryConfigurationsFromSettings = servicesConfigurationBackupContainer.ReadObject<RepositoryConfigurations>(O3EPhantomRepositoriesConfigurationName);
				configurationsToRestore = CreateListOfChangedRepositoryConfigurations(repositoryConfigurationsFromSettings, repositoryConfigurations);
				// Runs before base.RestoreConfiguration, so the servers and loaded repositories
				// being replaced are gone before restored settings that refer to them take effect.
				RemoveServersConfigurationIfNeeded(configurationsToRestore);
			}

			base.RestoreConfiguration(servicesConfigurationBackupContainer);

			if (hasO3EPhantomConfigurations)
			{
				// All restored settings are written through one writer and committed together at
				// the end; a setting with the same id key as an existing one replaces it.
				using (IConfigurationWriter writer = _repositoriesConfigurationService.GetWriter())
				{
					configurationsToRestore.ForEach(x => writer.WriteSetting(x.Id.ToString(), x));

					writer.CommitChanges();
				}
			}
		}

		/// <summary>
		/// Rewrites the repository records of a mounted repository: core info, then either new
		/// security info from securityConfiguration or, when it is null, only the current group key
		/// in the existing security info; then it optionally points agents at this repository and
		/// writes agent info. Nothing happens for other statuses.
		/// </summary>
		public void WriteCoreSecurityInfo(Guid id, O3ESecurityConfiguration securityConfiguration, bool updateAgents)
		{
			IO3ERepositoryInternal repository = (IO3ERepositoryInternal)_repositoriesStorage.O3EPhantomRepositories[id];
			if (repository.Status == RepositoryStatus.Mounted)
			{
				WriteCoreInfo(repository);
				if(securityConfiguration!=null)
				{
					WriteCoreSecurityInfo(securityConfiguration, repository);
				}
				else
				{
					var groupKey = _licenseService.GetCoreLicenseInfo().GroupKey;
					WriteGroupKeyToRepository(repository, groupKey);
				}
				if (updateAgents)
				{
					UpdateAgentsRepositoryConfiguration(repository);
				}

				WriteAgentsInfo(repository);
			}
		}

		/// <summary>
		/// Read-modify-write of the stored security info, so only UniqueLicensePortalCoreId
		/// changes; the repository must be mounted for its registry to be read and written.
		/// </summary>
		public void WriteGroupKeyToRepository(IO3ERepository repository, string newGroupKey)
		{
			var securityInfo = repository.VolumeSnapshotRegistry.ReadCoreSecurityInfo();
			securityInfo.UniqueLicensePortalCoreId = newGroupKey;
			repository.VolumeSnapshotRegistry.WriteCoreSecurityInfo(securityInfo);
			Logger.Debug(@"Written new group key to repository '{0}'", repository.Name);
		}

		/// <summary>
		/// Reads this repository's core records and, for the entry matching the current core and
		/// repository id, gives every listed agent known to this core and with no repository
		/// assigned this repository's id in its protection settings.
		/// </summary>
		public void UpdateAgentsRepositoryConfiguration(IO3ERepository repository)
		{
			Guid coreId = _coreMetadataService.GetCurrentBasic().Id;
			O3ERepositoryStoredCoreInfoCollection repositoryInfo = GetStoredCoresInRepository(repository);
			// SingleOrDefault throws if more than one entry matches; none matching is logged as an
			// error below.
			var allRecordsInCurrentCore = repositoryInfo.SingleOrDefault(x => x.CoreInfo.CoreId == coreId && x.CoreInfo.RepositoryId == repository.Id);
			if (allRecordsInCurrentCore != null)
			{
				foreach (O3ERepositoryStoredAgentInfo agentInfo in allRecordsInCurrentCore.CoreInfo.Agents)
				{
					IAgent agent;
					if (_agentsProvider.AllKnownAgents.TryGetValue(agentInfo.Id, out agent))
					{
						// Agents that already have a repository keep it; only agents without one
						// are changed.
						if (agent.Repository == null)
						{
							agent.Configuration.OfProtection.Change(apc => apc.StorageConfiguration.RepositoryId = repository.Id);
							Logger.Debug(@"Changed storage configuration of agent '{0}' to use repository '{1}'", agent.DisplayName, repository.Name);
						}
					}
					else
					{
						Logger.Info(@"Agent name '{0}' id '{1}' is present in repository but not on core", agentInfo.DisplayName, agentInfo.Id);
					}
				}
			}
			else
			{
				Logger.Error(@"Failed to find core/agents info for core '{0}'", coreId);
			}
		}

		/// <summary>
		/// Retries listing storage groups until it works. An error whose code is in allowedErrors
		/// is retried until the configured number of minutes has passed since start, after which
		/// that O3EException is rethrown; any other error is rethrown at once.
		/// </summary>
		public void WaitUntilServiceAvailable(O3ECredentials credentials, params ErrorCode[] allowedErrors)
		{
			ushort timeOutOnWaitingServiceToStart = ReadConfiguration().WaitServiceToStartTimeoutMinutes;
			DateTime start = DateTime.UtcNow;
			while (true)
			{
				try
				{
					using (IO3ESession session = _sessionFactory.Create(credentials))
					{
						session.GetStorageGroups();
					}
					return;
				}
				catch (O3EException ex)
				{
					if (allowedErrors.Contains(ex.ErrorCode))
					{
						DateTime now = DateTime.UtcNow;
						// For example, with a 5 minute timeout, an allowed error caught at 5
						// minutes 1 second rethrows that error, while one caught at 4 minutes 59
						// seconds is retried.
						if (now - start > TimeSpan.FromMinutes(timeOutOnWaitingServiceToStart)) throw;
					}
					else throw;
				}
				DateTime end = DateTime.UtcNow;
				// A second check after the catch covers time that passes between the first check
				// and this point; if the limit is crossed there, a TimeoutException is thrown
				// instead of the O3E error.
				if (end - start > TimeSpan.FromMinutes(timeOutOnWaitingServiceToStart)) throw new TimeoutException(O3ELocalization.FailedToWaitServiceAvailable);
			}
		}
		/// <summary>
		/// Returns true for any repository that is not mounted, because there is no stored security
		/// info to check against. Only an authentication exception yields false; any other
		/// exception propagates.
		/// </summary>
		public bool IsSecurityKeyPassphraseValid(Guid repositoryId, string passphrase)
		{
			bool result = true;
			var repository = (IO3ERepositoryInternal)_repositoriesStorage.O3EPhantomRepositories[repositoryId];
			if (repository.Status == RepositoryStatus.Mounted)
			{
				try
				{
					var authenticator = new O3ERepositoryCoreAuthenticator(_licenseService);
					authenticator.Authenticate(repository.VolumeSnapshotRegistry.ReadCoreSecurityInfo(), passphrase);
				}
				catch (O3ERepositoryCoreAuthenticationException)
				{
					result = false;
				}
			}

			return result;
		}

		/// <summary>
		/// VerifyCreateRepositoryIncompatibleJobsRunning throws InvalidOperationException when a
		/// create-repository or service-upgrade job is active for the host, and that exception is
		/// turned into true here.
		/// </summary>
		public bool IsRepositoryServiceInstallationRunning(string host)
		{
			try
			{
				VerifyCreateRepositoryIncompatibleJobsRunning(host);
				return false;
			}
			catch (InvalidOperationException)
			{
				return true;
			}
		}

		#endregion

		protected override void ApplyConfiguration(O3EServiceConfiguration oldConfiguration, O3EServiceConfiguration newConfiguration)
        {
        }

		/// <summary>
		/// Removes every event subscription made in the constructor, then unmounts each repository
		/// from a copy of storage. A failure is logged per repository, so one failing unmount does
		/// not stop the others.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
		protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
	            _agentsServiceEventsProvider.AgentAdded -= OnAgentAdded;
	            _agentsServiceEventsProvider.AgentDeleting -= OnAgentDeleting;
	            _agentsServiceEventsProvider.AgentConverted -= OnAgentConverted;
	            _recoveryPointsProvider.RecoveryPointAdded -= OnRecoveryPointAdded;
	            _recoveryPointsProvider.RecoveryPointDeleted -= OnRecoveryPointDeleted;
	            _licenseService.GroupKeyHasBeenChanged -= OnGroupKeyChanged;

	            foreach (KeyValuePair<Guid, IO3ERepository> pair in Repositories)
                {
	                try
	                {
		                Unmount(pair.Value);
	                }
					catch (Exception exc)
					{
						var errorMessage = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.FailedToUnmountRepository, pair.Value.Name, pair.Value.Id);
						Logger.ErrorException(exc, errorMessage);
					}
                }

				_repositoriesMaintenanceManager.RepositoryMaintained -= RepositoryMaintainedHandler;
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// When the service is not initialized, tries Initialize once per call; if that leaves an
        /// error, it throws InvalidOperationException with the stored error inside. Once
        /// initialized, it returns without doing anything.
        /// </summary>
        protected void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                Initialize();
                if (_initializationError != null)
                {
                    var errorMessage = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.RepositoryInitializationFailed);
                    throw new InvalidOperationException(errorMessage, _initializationError);
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if an active create-repository or O3E service-upgrade
        /// job targets the same host. A local-host host matches any job host that is also local;
        /// otherwise hosts must be equal ignoring case, with no address resolution, so "SRV1"
        /// matches "srv1" but not the address of SRV1.
        /// </summary>
        private void VerifyCreateRepositoryIncompatibleJobsRunning(string host)
        {
            bool isLocalhost = NetworkHelper.IsLocalHostStatic(host);
            IBackgroundJob incompatibleRunningJob = null;
            // ReSharper disable once ImplicitlyCapturedClosure
            Func<string, bool> checkHostFunc = hostForCheck => isLocalhost ? NetworkHelper.IsLocalHostStatic(hostForCheck) : hostForCheck.Equals(host, StringComparison.OrdinalIgnoreCase);
            // Any stops at the first job that returns true, so incompatibleRunningJob holds the
            // matching job whenever the result is true.
            bool existCreateRepositoryOrServiceInstallForHostJob = _backgroundJobService.BackgroundJobsProvider.ActiveJobs.Any(job =>
            {
                var createRepJob = job as ICreateRepositoryJob;
                if (createRepJob != null)
                {
                    incompatibleRunningJob = createRepJob;
                    return checkHostFunc(createRepJob.RepositoryHost);
                }

                var o3ERepServiceInstallJob = job as IO3EServiceUpgradeJob;
                if (o3ERepServiceInstallJob != null)
                {
                    incompatibleRunningJob = o3ERepServiceInstallJob;
                    // An upgrade job's host is taken from its first repository; First throws if
                    // the job lists none.
                    string repositoryHost = o3ERepServiceInstallJob.Repositories.First().RepositoryInfo.HostName;
                    return checkHostFunc(repositoryHost);
                }
                return false;
            });

            if (existCreateRepositoryOrServiceInstallForHostJob)
            {
                string message = string.Format(O3ELocalization.Culture, O3ELocalization.CreateRepositoryIncompatibleJobRunning, incompatibleRunningJob.GetType().Name, host);
                Logger.Error(O3ELocalization.CreateRepositoryIncompatibleJobRunning, incompatibleRunningJob.GetType().Name, host);
                throw new InvalidOperationException(message);
            }
        }
        /// <summary>
        /// Builds a repository for every valid stored setting and queues a quick maintenance job
        /// for each whose server session is usable. Invalid entries are logged and skipped; an
        /// exception ends the loop and is logged. The finally block always tells the maintenance
        /// manager that loading is done.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Ok")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is OK to hide repository errors here - repositories will just be shown in red")]
        private void LoadRepositories()
        {
            try
            {
                var configurations = GetRepositoryConfigurations();
                foreach (var configItem in configurations)
                {
                    // A setting whose stored Id is empty takes its id from the setting key; a key
                    // that is not a Guid makes Guid.Parse throw, and the outer catch then ends
                    // loading of all remaining entries.
                    configItem.Value.Id = configItem.Value.Id == Guid.Empty ? Guid.Parse(configItem.Key) : configItem.Value.Id;
                    O3ERepositoryConfiguration repositoryConfiguration = configItem.Value;
                    // An entry with no display name or no server id is treated as corrupted and
                    // skipped.
                    if (string.IsNullOrEmpty(repositoryConfiguration.DisplayName) || repositoryConfiguration.ServerId == Guid.Empty)
                    {
                        Logger.Error("Corrupted O3E repository configuration has been skipped");
                        continue;
                    }

                    if (!_serverService.Servers.ContainsKey(repositoryConfiguration.ServerId))
                    {
                        Logger.Error("Server that is referenced by this repository doesn't exits. Skipping repository");
                        continue;
                    }
					// The repository is added to storage before the server session is checked, so
					// repositories on offline servers are still listed; only their maintenance job
					// is skipped.
					var repository = _repositoryFactory.Create(repositoryConfiguration, _repositoriesConfigurationService, _metadataCachingServiceFactory, _serverService.Servers[repositoryConfiguration.ServerId]);
                    _repositoriesStorage.Add(repository);
					if (_serverService.Servers[repositoryConfiguration.ServerId].ValidateAndFixSessionIfNeeded())
						{
							// The maintenance request asks for a quick check without a full
							// recheck or recovery-point cache refresh, and marks the repository as
							// not newly created.
							var maintainRepJopRequest = new MaintainRepositoryJobRequest
							{
								RepositoryId = configItem.Value.Id,
								PerformFullCheck = false,
								IsNewlyCreatedRepository = false,
								RefreshRecoveryPointsCache = false
							};
							_backgroundJobService.PushJobToStart(maintainRepJopRequest);
						}
						else
						{
							Logger.Info("Skipped loading of repository {0} as for corresponding server is in offline or error state.", repository.Name);
						}
				}
			}
            catch (Exception exc)
            {
                Logger.ErrorException(exc, RepositoriesLocalization.LoadingRepositoriesFailed);
            }
            finally
            {
                // Runs on success and failure alike, matching the expectation set in the
                // constructor.
                _repositoriesMaintenanceManager.SetAllO3ERepositoriesInitialized();
            }
        }

        /// <summary>
        /// Mounts one repository; with ignoreErrors true any exception is swallowed, otherwise it
        /// is rethrown unchanged.
        /// </summary>
        private static void Mount(IO3ERepository repository, bool ignoreErrors)
        {
            Logger.Info("Trying to mount O3E repository {0}", repository.RepositoryInfo.DisplayName);
            try
            {
                repository.Mount();
            }
            catch (Exception)
            {
                if (!ignoreErrors)
                {
                    throw;
                }
            }
        }

        private static void Unmount(IO3ERepository repository)
        {
            Logger.Info("Unmounting O3E repository {0}", repository.RepositoryInfo.DisplayName);
            repository.Unmount();
        }

        /// <summary>
        /// For each backed-up configuration whose id also appears in repositoryConfigurations,
        /// builds a configuration from the backed-up fields but with the ServerId of the matching
        /// supplied entry. The conditional always yields that supplied value: if the ids are equal
        /// either side gives it. Backed-up entries with no match are dropped.
        /// </summary>
        private static IList<O3ERepositoryConfiguration> CreateListOfChangedRepositoryConfigurations(RepositoryConfigurations repositoryConfigurationsFromSettings, RepositoryConfigurations repositoryConfigurations)
        {
            List<O3ERepositoryConfiguration> result = new List<O3ERepositoryConfiguration>();
            foreach (var repositoryConfiguration in repositoryConfigurationsFromSettings.O3EPhantomRepositoryConfigurationsCollection)
            {
                var xmlManagementServerConfiguration = repositoryConfigurations.O3EPhantomRepositoryConfigurationsCollection.FirstOrDefault(x => x.Id == repositoryConfiguration.Id);
                if (xmlManagementServerConfiguration != null)
                {
                    result.Add(new O3ERepositoryConfiguration
                    {
                        ServerId = xmlManagementServerConfiguration.ServerId == repositoryConfiguration.ServerId ? repositoryConfiguration.ServerId : xmlManagementServerConfiguration.ServerId,
                        LowLevelConfiguration = repositoryConfiguration.LowLevelConfiguration,
                        DisplayName = repositoryConfiguration.DisplayName,
                        Id = repositoryConfiguration.Id,
                        MaxConcurrentOperations = repositoryConfiguration.MaxConcurrentOperations,
                        Comment = repositoryConfiguration.Comment,
                        PathOnServer = repositoryConfiguration.PathOnServer,
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// Writes a record naming the current core, its configured display name and host, and this
        /// repository's name, id and comment into the repository's registry. Any exception is
        /// logged and not rethrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is OK to hide repository errors here - repositories will just be shown in red")]
        private void WriteCoreInfo(IO3ERepository repository)
        {
            try
            {
                var coreInfo = _coreMetadataService.GetCurrentBasic();
                var displayName = _coreSettingsService.ReadConfiguration().DisplayName;
                var repositoryComment = repository.Configuration.Comment;
                var repositoryCoreInfo = new O3ERepositoryCoreInfo
                {
                    CoreId = coreInfo.Id,
                    CoreName = displayName,
                    HostName = coreInfo.HostName,
                    RepositoryName = repository.Name,
                    RepositoryId = repository.Id,
                    RepositoryComment = repositoryComment
                };
                repository.VolumeSnapshotRegistry.WriteCoreInfo(repositoryCoreInfo);
                Logger.Debug("Written core '{0}' info to repository '{1}'", repositoryCoreInfo.HostName, repository.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to write core info.");
            }
        }

        /// <summary>
        /// Builds new security info from the configured protection method: Licensing stores the
        /// current group key, SecurityKey stores 32 random non-zero bytes encrypted with the
        /// passphrase, and SecurityKeyAndLicensing stores both. Any exception is logged and not
        /// rethrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is OK to hide repository errors here - repositories will just be shown in red")]
        private void WriteCoreSecurityInfo(O3ESecurityConfiguration securityConfiguration, IO3ERepository repository)
        {
            try
            {
                var repositoryCoreSecurityInfo = new O3ERepositoryCoreSecurityInfo
                {
                    CoreProtectionMethod = securityConfiguration.CoreProtectionMethod
                };

                if (securityConfiguration.CoreProtectionMethod == CoreProtectionMethod.Licensing || securityConfiguration.CoreProtectionMethod == CoreProtectionMethod.SecurityKeyAndLicensing)
                {
                    repositoryCoreSecurityInfo.UniqueLicensePortalCoreId = _licenseService.GetCoreLicenseInfo().GroupKey;
                }

                if (securityConfiguration.CoreProtectionMethod == CoreProtectionMethod.SecurityKey || securityConfiguration.CoreProtectionMethod == CoreProtectionMethod.SecurityKeyAndLicensing)
                {
                    byte[] buffer;
                    using (var rng = new RNGCryptoServiceProvider())
                    {
                        buffer = new byte[32];
                        rng.GetNonZeroBytes(buffer);
                        repositoryCoreSecurityInfo.SecurityKeyData = EncryptionActions.Encrypt(buffer, securityConfiguration.Passphrase);
                    }
                }

                repository.VolumeSnapshotRegistry.WriteCoreSecurityInfo(repositoryCoreSecurityInfo);
                Logger.Debug("Written core '{0}' security info to repository '{1}'", repositoryCoreSecurityInfo.CoreProtectionMethod, repository.Name);
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to write core security info.");
            }
        }

        /// <summary>
        /// Writes agent records only for agents whose retention policy relocates outdated recovery
        /// points into this repository. For example, two non-hidden points there with volume images
        /// of 10, and of 20 and 5, give RecoveryPoints 2 and ProtectedData 35.
        /// </summary>
        private void WriteAgentsInfo(IO3ERepository repository)
        {
            foreach (KeyValuePair<Guid, IAgent> pair in _agentsProvider.AllKnownAgents)
            {
                var rp = pair.Value.Configuration.RetentionPolicy.Get().Policy.RelocateOutdated;
                if (rp.RelocationScope.Enabled && rp.TargetRepositoryId == repository.Id)
                {
                    var allRecoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(pair.Key)
                        .Where(x => x.Value.RepositoryId == repository.Id && !x.Value.IsHidden)
                        .ToList();
                    var recoveryPointsCount = allRecoveryPoints.LongCount();
                    var protectedData = allRecoveryPoints.Sum(x => x.Value.VolumeImages.Sum(y => (long)y.Size));

                    var agentInfo = new O3ERepositoryStoredAgentInfo
                    {
                        AgentType = pair.Value.AgentType,
                        DisplayName = pair.Value.DisplayName,
                        Id = pair.Value.Id,
                        HostUri = pair.Value.Descriptor.HostUri,
                        RecoveryPoints = (ulong)recoveryPointsCount,
                        ProtectedData = (ulong)protectedData
                    };
                    repository.VolumeSnapshotRegistry.WriteRepositoryAgentInfo(agentInfo);
                    Logger.Debug(@"Written agent '{0}' info to repository '{1}'", agentInfo.DisplayName, repository.Name);
                }
            }
        }

        private void RepositoryMaintainedHandler(object sender, RepositoryMaintainedEventArgs e)
        {
        }

        #region Fix Repository Name and Version

        /// <summary>
        /// Resolves the host the same way CreateRepository does and refuses a name already used by
        /// a repository on that server. Names are compared with ==, so the check is ordinal and
        /// case-sensitive; an unknown server means no check.
        /// </summary>
        private void CheckForRepositoryWithTheSameName(string repositoryName, string hostName)
        {
			var ip = NetworkHelper.IsLocalHostStatic(hostName) ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(hostName);
			IO3EServer server = _serverService.FindServerByHostName(ip);
			if (server == null) return;
            if (server.HostedRepositories.Any(x => x.Name == repositoryName))
            {
                throw new InvalidOperationException(SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.RepositoryNameIsAlreadyUsed, repositoryName));
            }
        }

        /// <summary>
        /// Names longer than 40 characters are refused; for example a 41-character name throws
        /// while a 40-character one passes. A null name throws NullReferenceException here.
        /// </summary>
        private static void ValidateRepositoryNameSuites(string repositoryName)
        {
            if (repositoryName.Length > 40)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, O3ELocalization.RepositoryNameTooLong, 40u));
            }
        }

        private void OnAgentConverted(object sender, AgentEventArgs e)
        {
            UpdateAgentInfo(e.Agent);
        }

        /// <summary>
        /// Agent records are removed only when DeleteRecoveryPoints is explicitly true; null or
        /// false leaves them in the repository.
        /// </summary>
        private void OnAgentDeleting(object sender, AgentEventArgs e)
        {
            if (e.DeleteRecoveryPoints != null && e.DeleteRecoveryPoints.Value)
            {
                CleanUpAgentInfo(e.Agent.Id, e.Agent.DisplayName, e.Agent.Repository);
            }
        }

        private void OnAgentAdded(object sender, AgentEventArgs e)
        {
            UpdateAgentInfo(e.Agent);
        }

        private void OnRecoveryPointAdded(object sender, RecoveryPointEventArgs e)
        {
            UpdateAgentInfoFromRecoveryPoint(e.RecoveryPoint);
        }

        /// <summary>
        /// Removes the agent's record only after its last recovery point is gone; the agent id
        /// string stands in for the display name in the log. The AllRepositories indexer needs the
        /// point's repository to be known.
        /// </summary>
        private void OnRecoveryPointDeleted(object sender, RecoveryPointEventArgs e)
        {
            var agentId = e.RecoveryPoint.AgentId;
            var repository = _repositoriesStorage.AllRepositories[e.RecoveryPoint.RepositoryId];

            if (!_recoveryPointsProvider.AgentHasRecoveryPoints(agentId))
            {
                CleanUpAgentInfo(agentId, agentId.ToString(), repository);
            }
        }

        private void OnGroupKeyChanged(object sender, LicenseKeyChangedEventArgs e)
        {
            UpdateUniqueLicensePortalCoreId(e);
        }

        /// <summary>
        /// The new group key is written into every mounted repository; others are only logged. The
        /// Cast throws if a stored repository does not implement IO3ERepositoryInternal.
        /// </summary>
        private void UpdateUniqueLicensePortalCoreId(LicenseKeyChangedEventArgs e)
        {
            string newGroupKey = e.NewGroupKey;

            foreach (var repository in _repositoriesStorage.O3EPhantomRepositories.Values.Cast<IO3ERepositoryInternal>())
            {
				var status = repository.Status;
                if (status == RepositoryStatus.Mounted)
                {
                    WriteGroupKeyToRepository(repository, newGroupKey);
                }
                else
                {
                    Logger.Warn(@"Skipped writing new group key to repository '{0}' since it has '{1}' status", repository.Name, status);
                }
            }
        }

        /// <summary>
        /// Writes an agent's record into its repository when that is a mounted O3E repository. The
        /// totals cover all of the agent's non-hidden recovery points, not only those in this
        /// repository. Exceptions are logged and not rethrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is OK to hide repository errors here - repositories will just be shown in red")]
        private void UpdateAgentInfo(IAgent agent)
        {
            try
            {
                var repository = agent.Repository;
                var o3EPhantomObjectRepository = repository as IO3ERepositoryInternal;
                if (o3EPhantomObjectRepository != null && o3EPhantomObjectRepository.Status == RepositoryStatus.Mounted)
                {
                    var allRecoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(agent.Id)
                        .Where(x=>!x.Value.IsHidden)
                        .ToList();
                    var recoveryPointsCount = allRecoveryPoints.LongCount();
                    var protectedData = allRecoveryPoints.Sum(x => x.Value.VolumeImages.Sum(y => (long)y.Size));

                    var agentInfo = new O3ERepositoryStoredAgentInfo
                    {
                        AgentType = agent.AgentType,
                        DisplayName = agent.DisplayName,
                        Id = agent.Id,
                        HostUri = agent.Descriptor.HostUri,
                        RecoveryPoints = (ulong)recoveryPointsCount,
                        ProtectedData = (ulong)protectedData
                    };
                    o3EPhantomObjectRepository.VolumeSnapshotRegistry.WriteRepositoryAgentInfo(agentInfo);
                    Logger.Debug("Updated agent info for '{0}'", agent.DisplayName);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to update agent info for {0}.", agent.DisplayName);
            }
        }
        /// <summary>
        /// Writes an agent record from a recovery point's details into the point's repository when
        /// that is a mounted O3E repository; the counts cover all of the agent's non-hidden points.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It is OK to hide repository errors here - repositories will just be shown in red")]
        private void UpdateAgentInfoFromRecoveryPoint(IRecoveryPoint recoveryPoint)
        {
            try
            {
                var repository = _repositoriesStorage.AllRepositories[recoveryPoint.RepositoryId];
                var o3EPhantomObjectRepository = repository as IO3ERepositoryInternal;
                if (o3EPhantomObjectRepository != null && o3EPhantomObjectRepository.Status == RepositoryStatus.Mounted)
                {
                    var allRecoveryPoints = _recoveryPointsProvider.QueryRecoveryPoints(recoveryPoint.AgentId)
                        .Where(x=>!x.Value.IsHidden)
                        .ToList();
                    var recoveryPointsCount = allRecoveryPoints.LongCount();
                    var protectedData = allRecoveryPoints.Sum(x => x.Value.VolumeImages.Sum(y => (long)y.Size));

                    var recoveryPointInfo = recoveryPoint.GetInfo();

                    var agentInfo = new O3ERepositoryStoredAgentInfo
                    {
                        AgentType = AgentType.System, // We don't know what agent type this is, so let it be 'System'.
                        DisplayName = recoveryPointInfo.AgentDisplayName,
                        Id = recoveryPointInfo.AgentId,
                        HostUri = null, // We don't know what this is, so leave it empty.
                        RecoveryPoints = (ulong)recoveryPointsCount,
                        ProtectedData = (ulong)protectedData
                    };
                    o3EPhantomObjectRepository.VolumeSnapshotRegistry.WriteRepositoryAgentInfo(agentInfo);
                    Logger.Debug("Updated agent info for '{0}'", recoveryPointInfo.AgentHostName);
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Failed to update agent info  in repository.");
            }
        }

        /// <summary>
        /// Removes the agent's record only from a mounted O3E repository; other repository types,
        /// null and unmounted repositories are ignored.
        /// </summary>
        private static void CleanUpAgentInfo(Guid agentId, string agentDisplayName, IRepository repository)
        {
            var o3EPhantomObjectRepository = repository as IO3ERepositoryInternal;
            if (o3EPhantomObjectRepository != null && o3EPhantomObjectRepository.Status == RepositoryStatus.Mounted)
            {
                o3EPhantomObjectRepository.VolumeSnapshotRegistry.CleanUpRepositoryAgentInfo(agentId);
                Logger.Debug(@"Cleaned up agent info for '{0}'", agentDisplayName);
            }
        }

        /// <summary>
        /// Reads one core directory into an entry, or returns null when it holds no core info. A
        /// device in an encrypted storage group read without an encrypted partner gives an entry
        /// with an empty Default and its own path as Encrypted; MergeInfos relies on that shape to
        /// tell the two halves apart.
        /// </summary>
        private static O3ERepositoryStoredCoreInfo GetCoreInfoFromDevices(IO3EDeviceInternal defaultDevice, IO3EDeviceInternal encryptedDevice, O3ERepositoryAaMetadataRetriever infoRetriever, IO3EDirectory coreDirectory)
        {
            var coreInfo = infoRetriever.ReadCoreInfo(coreDirectory);
            if (coreInfo == null)
            {
                return null;
            }

            var coreSecurityInfo = infoRetriever.ReadCoreSecurityInfo(coreDirectory);
            if (!coreInfo.Agents.Any())
            {
                Logger.Debug("Core '{0}' was protected to the repository but does not have any agents", coreInfo.HostName);
            }
            else
            {
                Logger.Debug("Found '{0}' core was protected to the repository and has '{1}' agents", coreInfo.HostName, coreInfo.Agents.Count);
            }
            if (encryptedDevice == null && defaultDevice.ParentStorageGroup.GetStorageGroupInfo().Encryption)
            {
                return new O3ERepositoryStoredCoreInfo
                {
                    CoreInfo = coreInfo,
                    CoreSecurityInfo = coreSecurityInfo,
                    PathOnServer = new O3ERepositoryPath
                    {
                        Default = string.Empty,
                        Encrypted = O3EPath.Combine(defaultDevice.ParentStorageGroup.Name, defaultDevice.Name)
                    }
                };
            }
            return new O3ERepositoryStoredCoreInfo
            {
                CoreInfo = coreInfo,
                CoreSecurityInfo = coreSecurityInfo,
                PathOnServer = new O3ERepositoryPath
                {
                    Default = O3EPath.Combine(defaultDevice.ParentStorageGroup.Name, defaultDevice.Name),
                    Encrypted = encryptedDevice != null ? O3EPath.Combine(encryptedDevice.ParentStorageGroup.Name, encryptedDevice.Name) : string.Empty
                }
            };
        }

        /// <summary>
        /// Adds entries for all core directories on the default device, sorted by core name.
        /// Because orderby reads every item before yielding any, an InvalidOperationException in
        /// any directory adds none of this device's entries; other exception types propagate.
        /// </summary>
        private static void GetCoresInfoFromDevices(IO3EDeviceInternal defaultDevice, IO3EDeviceInternal encryptedDevice, ICollection<O3ERepositoryStoredCoreInfo> result)
        {
            var infoRetriever = new O3ERepositoryAaMetadataRetriever(defaultDevice, encryptedDevice);

            try
            {
                foreach (O3ERepositoryStoredCoreInfo item in from coreDirectory in GetCoreDirectoriesList(defaultDevice)
                                                             select GetCoreInfoFromDevices(defaultDevice, encryptedDevice, infoRetriever, coreDirectory) into coreInfo
                                                             where coreInfo != null
                                                             orderby coreInfo.CoreInfo.CoreName
                                                             select coreInfo)
                {
                    result.Add(item);
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.ErrorException(ex, "Something went wrong retrieving information for one or more cores");
            }
            Logger.Debug("Got info about '{0}' cores", result.Count);
        }

        /// <summary>
        /// Lists the subdirectories of the device's cores root; opening a root that does not exist
        /// is left to OpenDirectory.
        /// </summary>
        private static List<IO3EDirectory> GetCoreDirectoriesList(IO3EDeviceInternal device)
        {
            string coresRootDir = O3EPath.BuildCoresRootDirectoryPath(device);
            IO3EDirectory coresRootDirectory = device.OpenDirectory(coresRootDir);
            var coreDirectoriesList = coresRootDirectory.Subdirectories.ToList();
            return coreDirectoriesList;
        }

        /// <summary>
        /// Grouping key for merging; being a struct, its default equality compares both Guids, so
        /// entries with the same core and repository id fall into one group.
        /// </summary>
        internal struct CoreRepositoryId
        {
            public Guid CoreId
            {
                get; set;
            }

            public Guid RepoId
            {
                get; set;
            }
        }

        /// <summary>
        /// Moves a core's repository folder on one device from oldCoreId to newCoreId. A missing
        /// storage group or device does nothing; finding no matching folder throws.
        /// </summary>
        private static void RenameCoreRoot(Guid oldCoreId, Guid newCoreId, Guid repositoryId, IO3ESession session, string storageGroupName, string deviceName)
        {
            var storageGroups = session.GetStorageGroups().ToList();
            if (!storageGroups.Contains(storageGroupName))
            {
                return;
            }

            using (var storageGroup = (IO3EStorageGroupInternal)session.OpenStorageGroup(storageGroupName))
            {
                var crossDeviceStorageGroupDeviceNames = storageGroup.Devices;

                if (crossDeviceStorageGroupDeviceNames.Contains(deviceName))
                {
                    using (var device = (IO3EDeviceInternal)storageGroup.OpenDevice(deviceName, new EmptyLockingPolicy()))
                    {
                        string coresRootDirectory = O3EPath.BuildCoresRootDirectoryPath(device);
                        IO3EDirectory coreRootDirectory = device.OpenDirectory(coresRootDirectory);
                        var repositoryDirectories = coreRootDirectory.Subdirectories;

                        O3ERepositoryId oldCoreRepositoryId = null;
                        foreach (var folder in repositoryDirectories)
                        {
                            O3ERepositoryId currentRepositoryId;

                            // An exact folder for oldCoreId and repositoryId wins and stops the
                            // scan; a folder for oldCoreId with an empty repository id is kept as
                            // a fallback, and the last such folder seen is used. Unparsable folder
                            // names are logged and skipped.
                            if (O3ERepositoryId.TryParse(folder.Name, out currentRepositoryId))
                            {
                                if (currentRepositoryId.CoreId == oldCoreId && currentRepositoryId.RepositoryId == repositoryId)
                                {
                                    oldCoreRepositoryId = currentRepositoryId;
                                    break;
                                }

                                if (currentRepositoryId.CoreId == oldCoreId && currentRepositoryId.RepositoryId == Guid.Empty)
                                {
                                    oldCoreRepositoryId = currentRepositoryId;
                                }
                            }
                            else
                            {
                                Logger.Warn(@"String '{0}' cannot be parsed as valid repository ID", folder.Name);
                            }
                        }

                        if (oldCoreRepositoryId == null)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, O3ELocalization.OpenRepositoryFailedNoFolder, oldCoreId, repositoryId));
                        }

                        O3ERepositoryId newCoreRepositoryId = O3ERepositoryId.Build(newCoreId, repositoryId);

                        var oldRepositoryPath = O3EPath.BuildSnapshotsDirectoryPath(device, oldCoreRepositoryId);
                        var newRepositoryPath = O3EPath.BuildSnapshotsDirectoryPath(device, newCoreRepositoryId);

                        // Equal paths, compared ignoring case, mean the ids are the same and
                        // nothing changes. Otherwise an existing target folder is deleted with its
                        // content, then the old folder is renamed, or an empty target is created
                        // if the old one is missing.
                        if (string.Compare(oldRepositoryPath, newRepositoryPath, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            if (device.DirectoryExists(newRepositoryPath))
                            {
                                Logger.Warn(@"Core root '{0}' of current core exists and has some content. It will be deleted", newRepositoryPath);
                                var directory = device.OpenDirectory(newRepositoryPath);
                                directory.Delete();
                            }

                            if (device.DirectoryExists(oldRepositoryPath))
                            {
                                device.Rename(oldRepositoryPath, newRepositoryPath);
                                Logger.Debug(@"Renamed core root directory '{0}' to '{1}' on device '{2}'", oldRepositoryPath, newRepositoryPath, deviceName);
                            }
                            else
                            {
                                device.CreateDirectory(newRepositoryPath);
                                Logger.Debug(@"Created new core root directory '{0}' on device '{1}'", newRepositoryPath, deviceName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Authenticates the passphrase only when a record exists for the core and repository id;
        /// with no record, nothing is checked.
        /// </summary>
        private void VerifySecurityConfiguration(Guid coreId, Guid repositoryId, O3ECredentials connectionCredentials, O3ESecurityConfiguration securityConfiguration)
        {
            O3ERepositoryStoredCoreInfo storedCoreInfo = GetStoredCoreInRepository(connectionCredentials, O3ERepositoryId.Build(coreId, repositoryId)).SingleOrDefault();
            if (storedCoreInfo != null)
            {
                var authenticator = new O3ERepositoryCoreAuthenticator(_licenseService);
                authenticator.Authenticate(storedCoreInfo.CoreSecurityInfo, securityConfiguration.Passphrase);
            }
        }

        /// <summary>
        /// Fills in a missing path, replaces the display name with the one RepositoryServiceHelper
        /// chooses given the active background jobs, and assigns a new Id only when none is set.
        /// </summary>
        private void UpdateConfiguration(O3ERepositoryOverallConfiguration configuration)
        {
            configuration.RepositorySpecification.PathOnServer = configuration.RepositorySpecification.PathOnServer ?? new O3ERepositoryPath();
            string appropriateRepositoryName = RepositoryServiceHelper.GetAppropriateRepositoryName(_backgroundJobService.BackgroundJobsProvider, configuration.RepositorySpecification.DisplayName);
            configuration.RepositorySpecification.DisplayName = appropriateRepositoryName;
            configuration.RepositorySpecification.Id = configuration.RepositorySpecification.Id == default(Guid) ? Guid.NewGuid() : configuration.RepositorySpecification.Id;
        }

        /// <summary>
        /// Opens every storage group and each of its devices in turn, with an EmptyLockingPolicy,
        /// and disposes each after the action. An exception from the action propagates and stops
        /// the walk.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Repository problem should be hidden - repository shown in red")]
		private static void ForEachDevice(IO3ESession session, Action<IO3EStorageGroupInternal, IO3EDeviceInternal> action)
        {
            foreach (string sgName in session.GetStorageGroups())
            {
                using (var storageGroup = session.OpenStorageGroup(sgName) as IO3EStorageGroupInternal)
                {
                    foreach (string deviceName in storageGroup.Devices)
                    {
                        using (var device = storageGroup.OpenDevice(deviceName, new EmptyLockingPolicy()) as IO3EDeviceInternal)
                        {
                            action(storageGroup, device);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups entries by core and repository id and folds each group with MergeInfos. For
        /// example, D with Default "sg/dev" and E with Default empty and Encrypted "esg/edev"
        /// become D with Encrypted "esg/edev" and E's agents added. A single entry passes through
        /// unchanged.
        /// </summary>
        private static O3ERepositoryStoredCoreInfoCollection MergeSameRepositoryEncryptedStorage(O3ERepositoryStoredCoreInfoCollection repositoryInfoCollection)
        {
            var result = new O3ERepositoryStoredCoreInfoCollection();

            foreach (var infos in repositoryInfoCollection.GroupBy(x => new CoreRepositoryId { CoreId = x.CoreInfo.CoreId, RepoId = x.CoreInfo.RepositoryId }))
            {
                var theChosenOne = infos.Aggregate((O3ERepositoryStoredCoreInfo)null, (current, info) => current == null ? info : MergeInfos(current, info));
                result.Add(theChosenOne);
            }

            return result;
        }

        private static O3ERepositoryStoredCoreInfo MergeInfos(O3ERepositoryStoredCoreInfo first, O3ERepositoryStoredCoreInfo second)
        {
            if (first == null)
            {
                return second;
            }

            if (second == null)
            {
                return first;
            }

            // The entry with an empty Default path is the one built for a device in an encrypted
            // storage group. The other entry is kept, and it receives that entry's Encrypted path
            // and its agents. If both Default paths are set, result stays null, which the
            // assertion reports in debug builds.
            O3ERepositoryStoredCoreInfo result = null;
            if (string.IsNullOrEmpty(second.PathOnServer.Default))
            {
                result = first;
                CopyAgentInfo(result, second);
            }
            else if (string.IsNullOrEmpty(first.PathOnServer.Default))
            {
                result = second;
                CopyAgentInfo(result, first);
            }

            Debug.Assert(result != null, $"Path on server was empty for default storage for repository '{first.CoreInfo.RepositoryName}' with id '{first.CoreInfo.RepositoryId}'. This should never happen.");
            return result;
        }

        /// <summary>
        /// Changes result in place: it takes the other entry's Encrypted path and appends its
        /// agents without removing duplicates.
        /// </summary>
        private static void CopyAgentInfo(O3ERepositoryStoredCoreInfo result, O3ERepositoryStoredCoreInfo from)
        {
            result.PathOnServer.Encrypted = from.PathOnServer.Encrypted;
            foreach (var agentInfo in from.CoreInfo.Agents)
            {
                result.CoreInfo.Agents.Add(agentInfo);
            }
        }

        /// <summary>
        /// Looks for the snapshots directory built from repositoryId and reads it as the core
        /// directory, with no encrypted device; it returns null when the directory is missing or
        /// holds no core info.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Repository problem should be hidden - repository shown in red")]
        private static O3ERepositoryStoredCoreInfo GetCoreInfo(IO3EDeviceInternal device, O3ERepositoryId repositoryId)
        {
            O3ERepositoryStoredCoreInfo result = null;

            string snapshotsDirectory = O3EPath.BuildSnapshotsDirectoryPath(device, repositoryId);

            if (device.DirectoryExists(snapshotsDirectory))
            {
                return GetCoreInfoFromDevices(device, null, new O3ERepositoryAaMetadataRetriever(device, null), device.OpenDirectory(snapshotsDirectory));
            }

            return result;
        }

        /// <summary>
        /// Deletes every known server that any restored configuration references. Before that, each
        /// loaded repository on that server that is also being restored is unmounted, has its
        /// setting deleted, is removed from storage and is disposed.
        /// </summary>
        private void RemoveServersConfigurationIfNeeded(IList<O3ERepositoryConfiguration> configurationsToRestore)
        {
            var serverIdsToRemove = _serverService.Servers.Keys.Where(id => configurationsToRestore.Any(c => c.ServerId == id));
            foreach (var id in serverIdsToRemove)
            {
                var repositoriesToDelete = _repositoriesStorage.O3EPhantomRepositories.Values.Where(pr => pr.Configuration.ServerId == id && configurationsToRestore.Any(c => c.Id == pr.Id));
                foreach (var repositoryToDelete in repositoriesToDelete)
                {
                    Unmount(repositoryToDelete);
                    _repositoriesConfigurationService.DeleteSingleSetting(repositoryToDelete.Configuration.Id.ToString());
                    _repositoriesStorage.Remove(repositoryToDelete.Id);
                    repositoryToDelete.Dispose();
                }
                _serverService.DeleteServer(id);
            }
        }

        #endregion

		#endregion
	}
}
