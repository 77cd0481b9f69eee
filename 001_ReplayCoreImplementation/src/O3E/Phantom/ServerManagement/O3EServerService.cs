/*
 * Keeps the set of managed storage servers and their persisted connection settings in step with
 * one another and with the repositories that use them. Initialize reads every saved server
 * configuration from the settings namespace, builds a server object for each, and adds it to the
 * shared server storage. The storage's ItemAdded event attaches a status observer to each server.
 * Create, update, delete and credential-change calls first probe the host over WMI, SSH or a
 * storage session and only then write both the in-memory server and its setting. Repository add
 * and delete events track which server each repository used, so a server is deleted once it hosts
 * none.
 */
namespace Replay.Core.Implementation.O3E.Phantom.ServerManagement
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using Replay.Common.Contracts.WmiApi;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.Common.O3E.Phantom.Implementation;
    using Replay.Common.SSHClient;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Contracts.Services;
    using Replay.ServiceHost.Implementation.Configuration;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We've worked hard to make this warning!")]
    public class O3EServerService
        : IO3EServerService
    {
        /// <summary>
        /// Used for the Linux SSH probe whenever a configuration's OSPort is 0, and written back
        /// into OSPort when a host is detected as Linux.
        /// </summary>
        private const uint DefaultSshPort = 22;

        /// <summary>
        /// Serves both as the child settings namespace holding one setting per server and as the
        /// object key in configuration backups.
        /// </summary>
        private const string R3ServersConfigurationName = "R3PhantomServers";

        /// <summary>
        /// ValidateServerRestrictions allows at most this many distinct servers.
        /// </summary>
        private const int MaxSupportedServersCount = 3;

        /// <summary>
        /// ValidateRepositoryRestrictions allows at most this many repositories on one existing
        /// server.
        /// </summary>
        private const int MaxSupportedRepositoriesCountOnServer = 10;

        /// <summary>
        /// Together with DefaultAuthUserPassword this forms the pair that
        /// CheckIfServerHasSavedCredentials does not count as saved credentials.
        /// </summary>
        private const string DefaultAuthUser = "backup_user";

        private const string DefaultAuthUserPassword = "DEFAULT_PASSWORD_PLACEHOLDER";

        private readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Replay.Common.Contracts.WmiApi.IWmiWrapperFactory _wmiWrapperFactory;

        private readonly IO3EBackEndSettingsServiceFactory _settingsServiceFactory;

        /// <summary>
        /// Server objects keyed by ServerId, also exposed through Servers; its ItemAdded and
        /// ItemDeleted events drive status-observer lifetime.
        /// </summary>
        private readonly IO3EServerStorage _servers;

        private readonly IRepositoriesProvider _repositoriesProvider;

        private readonly IO3EServerFactory _serverFactory;

        /// <summary>
        /// Child namespace opened in the constructor; each server's configuration is stored under
        /// its ServerId string.
        /// </summary>
        private readonly IConfigurationService _serverConfigurationService;

        private readonly IServicesConfigurationBackupContainerFactory _configurationBackupContainerFactory;

        private readonly IO3EServerStatusObserverFactory _observerFactory;

        private readonly IO3ESessionFactory _sessionFactory;

        private readonly Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.IWindowsPrivilegesChecker _privilegesChecker;

        /// <summary>
        /// The server of each added repository, kept so that it is still known once the
        /// repository has left the provider.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Guid> _serverIdsOfRepositories = new ConcurrentDictionary<Guid, Guid>();

        public O3EServerService(
            IConfigurationService configurationService,
            IO3EBackEndSettingsServiceFactory settingsServiceFactory,
            Replay.Common.Contracts.WmiApi.IWmiWrapperFactory wmiWrapperFactory,
            IRepositoriesProvider repositoriesProvider,
            IO3EServerFactory serverFactory,
            IServicesConfigurationBackupContainerFactory configurationBackupContainerFactory,
            IO3EServerStatusObserverFactory observerFactory,
            IO3EServerStorage serverStorage,
            IO3ESessionFactory sessionFactory,
            Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.IWindowsPrivilegesChecker privilegesChecker)
        {
            this._settingsServiceFactory = settingsServiceFactory;
            this._wmiWrapperFactory = wmiWrapperFactory;
            this._repositoriesProvider = repositoriesProvider;
            // All reads, writes and deletes of server settings in this class go through this child
            // namespace.
            this._serverConfigurationService = configurationService.OpenChildNamespace(R3ServersConfigurationName);
            this._serverFactory = serverFactory;
            this._configurationBackupContainerFactory = configurationBackupContainerFactory;
            this._observerFactory = observerFactory;
            this._servers = serverStorage;
            this._sessionFactory = sessionFactory;
            this._privilegesChecker = privilegesChecker;

            // Subscribed before any server is added, so servers added by InitializeServers or
            // CreateServer all get an observer through OnServerAdded.
            this._servers.ItemAdded += this.OnServerAdded;
            // Repository events keep _serverIdsOfRepositories current and trigger deletion of
            // servers that are left hosting nothing.
            this._repositoriesProvider.RepositoryAdded += this.OnRepositoryAdded;
            this._repositoriesProvider.RepositoryDeleted += this.OnRepositoryRemoved;
        }

        public event EventHandler ServiceInitializationSucceeded;

        public event ErrorEventHandler ServiceInitializationFailed;

        public IO3EServerProvider Servers => this._servers;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's needed.")]
        public void Initialize()
        {
            // InitializeServers either finishes and the success event is raised, or it throws and
            // the failure event carries the exception; Initialize itself never rethrows.
            try
            {
                this.InitializeServers();

                if (this.ServiceInitializationSucceeded != null)
                {
                    this.ServiceInitializationSucceeded(this, EventArgs.Empty);
                }
            }
            catch (Exception exception)
            {
                this._logger.ErrorException(exception, "Failed to initialize Contoso DataStore server service.");

                if (this.ServiceInitializationFailed != null)
                {
                    this.ServiceInitializationFailed(this, new ErrorEventArgs(exception));
                }
            }
        }

        /// <summary>
        /// Returns without counting when a server with the normalized host is already registered.
        /// Otherwise a new server would push the total past the limit: with 3 servers stored, 3 + 1
        /// &gt; 3 throws.
        /// </summary>
        public void ValidateServerRestrictions(string serverHostName)
        {
            var alreadyExistingServer = this.FindServerByHostName(NormalizeHostname(serverHostName));
            if (alreadyExistingServer != null)
            {
                return;
            }

            var globalO3EServerCount = this._servers.Keys.Count();
            if (globalO3EServerCount + 1 > MaxSupportedServersCount)
            {
                throw new InvalidOperationException(O3ELocalization.O3EServersLimitReached);
            }
        }

        /// <summary>
        /// An unknown host passes, because a new server starts with no repositories. For a known
        /// server hosting 10 repositories, 10 + 1 &gt; 10 throws.
        /// </summary>
        public void ValidateRepositoryRestrictions(string serverHostName)
        {
            var alreadyExistingServer = this.FindServerByHostName(NormalizeHostname(serverHostName));
            if (alreadyExistingServer == null)
            {
                return;
            }

            var numberOfRepositoriesOnServer = alreadyExistingServer.HostedRepositories.Count();
            if (numberOfRepositoriesOnServer + 1 > MaxSupportedRepositoriesCountOnServer)
            {
                throw new InvalidOperationException(O3ELocalization.O3ERepositoriesLimitReached);
            }
        }

        /// <summary>
        /// Order matters: limits and host validity are checked, then uniqueness, then the host is
        /// probed, and only after all of these pass is the server created, stored and persisted.
        /// </summary>
        public void CreateServer(O3EServerConfiguration configuration, bool withPausedObservation = false)
        {
            this.ValidateServerRestrictions(configuration.HostName);
            if (!IsConfigurationValid(configuration))
            {
                throw new InvalidOperationException(O3ELocalization.MalformedConnectionInfo);
            }

            // The duplicate check covers both the id key and a case-insensitive match of the
            // configured HostName as given, not the normalized address.
            if (this._servers.ContainsKey(configuration.ServerId) ||
                this._servers.Values.Any(x => string.Equals(x.Configuration.HostName, configuration.HostName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(O3ELocalization.ServerAlreadyExists);
            }

            // Only configurations with both admin user name and password get the OS detection and
            // privilege check; others are stored unverified.
            if (IsConfigurationFull(configuration))
            {
                // Detection runs only for an Unknown OS. The assignment inside the condition
                // stores the detected type, and GetOperationSystemType also sets OSPort.
                if (configuration.OperationSystem == OSType.Unknown
                    && (configuration.OperationSystem = this.GetOperationSystemType(configuration)) == OSType.Unknown)
                {
                    throw new InvalidOperationException(O3ELocalization.NoConnectionCouldBeMade);
                }

                // Uses the OS now known from the previous step, so the privilege check goes
                // through the settings service rather than the Windows/Linux probes.
                if (!this.CheckCredentialsForAdministrativePrivileges(configuration))
                {
                    var errorMessage = string.Format(CultureInfo.InvariantCulture,
                        O3ELocalization.AdminVerificationFailed,
                        configuration.AdminUserName,
                        configuration.HostName,
                        configuration.OperationSystem);

                    throw new InvalidOperationException(errorMessage);
                }
            }
            else
            {
                this._logger.Trace("Creating Contoso DataStore server without administrative credentials in configuration.");
            }
            
            // creating server manually
            var server = this._serverFactory.Create(this._serverConfigurationService, configuration);

            // starting server observation
            server.ServerObservationActive = !withPausedObservation;

            // Add to list
            this._servers.Add(configuration.ServerId, server);

            // configuration has been validated - persist changes
            this._serverConfigurationService.WriteSingleSetting(configuration.ServerId.ToString(), configuration);
        }

        /// <summary>
        /// Repositories that still reference the server only cause a warning; removal from storage
        /// and from the settings namespace happens regardless.
        /// </summary>
        public void DeleteServer(Guid serverId)
        {
            if (this._repositoriesProvider.O3EPhantomRepositories.Values.Any(x => x.Configuration.ServerId == serverId))
            {
                this._logger.Warn("Will delete server which is still in use by some of the repositories.");
            }

            this._servers.Delete(serverId);
            this._serverConfigurationService.DeleteSingleSetting(serverId.ToString());
        }

        /// <summary>
        /// Case-insensitive exact match on HostName; servers with null or empty-host configurations
        /// are skipped; returns the first match or null. Callers pass normalized addresses, so a
        /// stored host name matches only when it is that same text.
        /// </summary>
        public IO3EServer FindServerByHostName(string hostName)
        {
            return this._servers.Values.FirstOrDefault(x => IsConfigurationValid(x.Configuration) && string.Equals(x.Configuration.HostName, hostName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the server collection from the backup section of this service type; both
        /// containers are disposed before the result is returned.
        /// </summary>
        public O3EServerConfigurationCollection ReadServerConnectionInfosFromBackupLocation(ConfigurationBackupLocation configurationBackupLocation)
        {
            using (var allBackupContainer = this._configurationBackupContainerFactory.Open(configurationBackupLocation))
            using (var backupContainer = allBackupContainer.GetContainerForService(this.GetType()))
            {
                var config = backupContainer.ReadObject<O3EServerConfigurationCollection>(R3ServersConfigurationName);
                return config;
            }
        }

        /// <summary>
        /// Snapshots the configurations of all servers currently in storage into one collection
        /// under the shared key.
        /// </summary>
        public void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            var serverConnectionInfos = this._servers.Values.Select(x => x.Configuration).ToList();
            var configuration = new O3EServerConfigurationCollection(serverConnectionInfos);

            servicesConfigurationBackupContainer.WriteObject(configuration, R3ServersConfigurationName);
        }

        /// <summary>
        /// Only rewrites persisted settings, one per ServerId; no server objects are created or
        /// changed, and settings for ids absent from the backup are left in place.
        /// </summary>
        public void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            var serverConfigurations =
                servicesConfigurationBackupContainer.ReadObject<O3EServerConfigurationCollection>(R3ServersConfigurationName);

            foreach (var configuration in serverConfigurations)
            {
                this._serverConfigurationService.WriteSingleSetting(configuration.ServerId.ToString(), configuration);
            }
        }

        /// <summary>
        /// Only InvalidOperationException is turned into a logged false; any other exception
        /// reaches the caller.
        /// </summary>
        public bool CheckCredentialsForAdministrativePrivileges(O3EServerConfiguration serverConfiguration)
        {
            try
            {
                // With the OS unknown, Windows admin is tried first and Linux sudo second; the
                // first that succeeds gives true.
                if (serverConfiguration.OperationSystem == OSType.Unknown)
                {
                    return this.TryConnectWindows(serverConfiguration, true) || this.TryConnectLinux(serverConfiguration, true);
                }

                // The second argument tells the settings service whether the host is this machine.
                var o3EBackEndServiceManager = this._settingsServiceFactory.Create(
                    serverConfiguration,
                    serverConfiguration.HostName.IsLocalHostStatic());

                return o3EBackEndServiceManager.CheckAdministratorPrivileges(
                    serverConfiguration.AdminUserName,
                    serverConfiguration.AdminPassword);
            }
            catch (InvalidOperationException exception)
            {
                var message = string.Format(CultureInfo.InvariantCulture,
                        O3ELocalization.AdminVerificationFailed,
                        serverConfiguration.AdminUserName,
                        serverConfiguration.HostName,
                        serverConfiguration.OperationSystem);
                this._logger.ErrorException(exception, message);
                return false;
            }
        }

        public bool CheckIfServerHasSavedCredentials(string host)
        {
            // A local host name is replaced by the local IP before lookup, so a server registered
            // by address is still found.
            var hostIP = host.IsLocalHostStatic() ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(host);
            var configuredServer = this.FindServerByHostName(hostIP);
            // Credentials count as saved only when a user name is set and the pair is not the
            // default user with the default password. A matching user with a different password
            // still qualifies.
            if (configuredServer != null &&
                !string.IsNullOrEmpty(configuredServer.Configuration.O3EUserName) &&
                (!string.Equals(configuredServer.Configuration.O3EUserName, DefaultAuthUser, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(configuredServer.Configuration.O3EPassword, DefaultAuthUserPassword, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // Listing storage groups is the probe: any O3EException means the saved
                    // credentials do not work now.
                    using (var session = this._sessionFactory.Create(configuredServer.Configuration.O3ECredentials))
                    {
                        session.GetStorageGroups();
                        return true;
                    }
                }
                catch (O3EException ex)
                {
                    this._logger.ErrorException(ex, "Failed to check o3e credentials.");
                    return false;
                }
            }

            return false;
        }

        public void ChangeServerO3ECredentials(O3ECredentials credentials)
        {
            try
            {
                // The new credentials are probed with a throwaway session before any field of the
                // stored configuration is changed.
                var configuredServer = this.FindServerByHostName(NormalizeHostname(credentials.Host));
                using (var session = this._sessionFactory.Create(credentials))
                {
                    session.GetStorageGroups();
                }
                configuredServer.Configuration.O3EUserName = credentials.User;
                configuredServer.Configuration.O3EPassword = credentials.Password;
                configuredServer.Configuration.OstPort = credentials.OstPort;
                // Persists the three changed fields of the server's configuration.
                configuredServer.UpdateConfiguration();
            }
            catch (O3EException ex)
            {
                this._logger.ErrorException(ex, "Failed to check o3e credentials.");
                // Only the invalid-login error code becomes InvalidCredentials; every other
                // storage error is reported as the device being unreachable.
                switch (ex.ErrorCode)
                {
                    case Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.O3E_ERROR_EXCHANGE_INVALID_LOGIN_CREDENTIALS:
                        throw new InvalidOperationException(O3ELocalization.InvalidCredentials);
                    default:
                        throw new InvalidOperationException(O3ELocalization.DeviceIsNotReachable);
                }
            }
        }

        /// <summary>
        /// Detection mutates the passed configuration: Windows clears OSPort to 0, Linux fills in
        /// 22 when OSPort is 0, and OperationSystem is always set. Both probes run without the
        /// admin check, so reaching the host is enough.
        /// </summary>
        public OSType GetOperationSystemType(O3EServerConfiguration serverConfiguration)
        {
            OSType retVal;

            if (this.TryConnectWindows(serverConfiguration, false))
            {
                serverConfiguration.OSPort = 0;
                retVal = OSType.Windows;
            }
            else if (this.TryConnectLinux(serverConfiguration, false))
            {
                if (serverConfiguration.OSPort == 0)
                {
                    serverConfiguration.OSPort = DefaultSshPort;
                }

                retVal = OSType.Linux;
            }
            else
            {
                retVal = OSType.Unknown;
            }

            serverConfiguration.OperationSystem = retVal;

            return retVal;
        }

        /// <summary>
        /// The whole configuration object replaces the server's, after the privilege check passes
        /// and the OS is detected again.
        /// </summary>
        public void UpdateServerConfiguration(O3EServerConfiguration serverConfiguration)
        {
            if (this.CheckCredentialsForAdministrativePrivileges(serverConfiguration))
            {
                serverConfiguration.OperationSystem = this.GetOperationSystemType(serverConfiguration);
                this.Servers[serverConfiguration.ServerId].Configuration = serverConfiguration;
                this.Servers[serverConfiguration.ServerId].UpdateHostEnvironmentSettings();
            }
            else
            {
                string errorMessage = string.Format(CultureInfo.InvariantCulture, O3ELocalization.ConnectionFailedInvalidCreds, new Object[] { });
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Unlike UpdateServerConfiguration, only admin user, password, OS port and OS type are
        /// copied into the existing configuration, which is then persisted before the host
        /// environment settings are refreshed.
        /// </summary>
        public void ChangeServerLoginCredentials(O3EServerConfiguration serverConfiguration)
        {
            if (this.CheckCredentialsForAdministrativePrivileges(serverConfiguration))
            {
                serverConfiguration.OperationSystem = this.GetOperationSystemType(serverConfiguration);
                this.Servers[serverConfiguration.ServerId].Configuration.AdminUserName = serverConfiguration.AdminUserName;
                this.Servers[serverConfiguration.ServerId].Configuration.AdminPassword = serverConfiguration.AdminPassword;
                this.Servers[serverConfiguration.ServerId].Configuration.OSPort = serverConfiguration.OSPort;
                this.Servers[serverConfiguration.ServerId].Configuration.OperationSystem = serverConfiguration.OperationSystem;
                this.Servers[serverConfiguration.ServerId].UpdateConfiguration();
                this.Servers[serverConfiguration.ServerId].UpdateHostEnvironmentSettings();
            }
            else
            {
                string errorMessage = string.Format(CultureInfo.InvariantCulture, O3ELocalization.ConnectionFailedInvalidCreds, new Object[] { });
                throw new InvalidOperationException(errorMessage);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's needed.")]
        public bool InitializeOnCoreStarting()
        {
            try
            {
                return this.ReadAllServerConfigurations().Count != 0;
            }
            catch (Exception exception)
            {
                this._logger.ErrorException(exception, "Failed to read Contoso DataStore server configurations from registry.");
                return false;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        public O3EPluginVersionInfo GetPluginVersion()
        {
            return O3ELibrary.LibraryVersionInfo;
        }

        /// <summary>
        /// Credentials come from GetCredentialsToUse, so a registered online server's stored
        /// credentials take precedence over the passed ones. Each storage group is opened and
        /// disposed just to test whether it has devices.
        /// </summary>
        public O3ENameCollection GetNonemptyStorageGroups(O3EServerConfiguration serverConfiguration)
        {
            var storageGroups = new O3ENameCollection();
            var o3eCredential = this.GetCredentialsToUse(serverConfiguration.O3ECredentials);
            using (var session = this.MakeSession(o3eCredential))
            {
                var storageGroupNames = session.GetStorageGroups();
                foreach (var storageGroupName in storageGroupNames)
                {
                    using (var storageGroup = session.OpenStorageGroup(storageGroupName))
                    {
                        if (storageGroup.Devices.Any())
                        {
                            storageGroups.Add(storageGroupName);
                        }
                    }
                }
            }

            return storageGroups;
        }

        public O3ENameCollection GetDevices(O3EServerConfiguration serverConfiguration, string storageGroup)
        {
            // Repeats GetCredentialsToUse: a registered server that is not offline or in error
            // supplies its stored credentials; otherwise the passed configuration's credentials
            // are used.
            var ipAddress = serverConfiguration.HostName.IsLocalHostStatic()
               ? NetworkHelper.GetLocalIPStatic()
               : NetworkHelper.GetIPAddress(serverConfiguration.HostName);
            IO3EServer server = this.FindServerByHostName(ipAddress);
            O3ECredentials credentials;
            if (server != null && !server.ServerState.IsOfflineOrError())
            {
                credentials = server.Configuration.O3ECredentials;
            }
            else
            {
                credentials = serverConfiguration.O3ECredentials;
            }

            using (var session = this.MakeSession(credentials))
            using (var sg = session.OpenStorageGroup(storageGroup))
            {
                return new O3ENameCollection(sg.Devices.ToList());
            }
        }

        /// <summary>
        /// Prefers the stored credentials of a registered server at the resolved address, but only
        /// while that server is not offline or in error; otherwise returns the passed credentials
        /// unchanged.
        /// </summary>
        public O3ECredentials GetCredentialsToUse(O3ECredentials passedCredentials)
        {
            var ipAddress = passedCredentials.Host.IsLocalHostStatic()
                ? NetworkHelper.GetLocalIPStatic()
                : NetworkHelper.GetIPAddress(passedCredentials.Host);
            IO3EServer server = this.FindServerByHostName(ipAddress);
            if (server != null && !server.ServerState.IsOfflineOrError())
            {
                return server.Configuration.O3ECredentials;
            }

            return passedCredentials;
        }

        /// <summary>
        /// Only the managed path does work: repository-event handlers are detached and the server
        /// storage is disposed. Exceptions are logged at debug level so Dispose does not throw.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    this._repositoriesProvider.RepositoryAdded -= this.OnRepositoryAdded;
                    this._repositoriesProvider.RepositoryDeleted -= this.OnRepositoryRemoved;
                    this._servers.Dispose();
                }
            }
            catch (Exception exception)
            {
                this._logger.DebugException(exception, "Dispose of " + nameof(O3EServerService) + " threw an exception.");
            }
        }

        /// <summary>
        /// If the factory rejects the credentials with ArgumentException, a second session is
        /// created with the default credentials for the same host; any other exception propagates.
        /// </summary>
        private IO3ESession MakeSession(O3ECredentials credentials)
        {
            IO3ESession session;
            try
            {
                session = this._sessionFactory.Create(credentials);
            }
            catch (ArgumentException)
            {
                session = this._sessionFactory.Create(O3ECredentials.DefaultCredentials(credentials.Host));
            }

            return session;
        }

        /// <summary>
        /// Each added server gets one status observer. The cleaner closure stays subscribed to
        /// ItemDeleted and disposes that observer only when the deleted id equals this server's id.
        /// Setting observer to null makes a later delete of the same id do nothing.
        /// </summary>
        private void OnServerAdded(object sender, ItemChangedEventArgs<Guid> eventArgs)
        {
            IDisposable observer = this._observerFactory.Create(this.Servers[eventArgs.ItemId]);
            EventHandler<ItemChangedEventArgs<Guid>> observerCleaner = (innerSender, innerArgs) =>
                {
                    if (innerArgs.ItemId == eventArgs.ItemId)
                    {
                        // We have to dispose of status observer on remove
                        if (observer != null)
                        {
                            observer.Dispose();
                            observer = null;
                        }
                    }
                };
            this._servers.ItemDeleted += observerCleaner;
        }

        /// <summary>
        /// With checkAdmin the privileges checker decides alone. Without it, a WMI connection is
        /// validated, using the admin credentials only when both user name and password are
        /// non-empty.
        /// </summary>
        private bool TryConnectWindows(O3EServerConfiguration serverConfiguration, bool checkAdmin)
        {
            if (checkAdmin)
            {
                return this._privilegesChecker.IsUserAdmin(
                    serverConfiguration.HostName,
                    serverConfiguration.AdminUserName,
                    serverConfiguration.AdminPassword);
            }
            else
            {
                IWmiWrapper wmiWrapper;
                if (!string.IsNullOrEmpty(serverConfiguration.AdminUserName) && !string.IsNullOrEmpty(serverConfiguration.AdminPassword))
                {
                wmiWrapper = this._wmiWrapperFactory.Create(
                    serverConfiguration.HostName,
                    serverConfiguration.AdminUserName,
                    serverConfiguration.AdminPassword,
                    true);
                }
                else
                {
                    wmiWrapper = this._wmiWrapperFactory.Create();
                }

                try
                {
                    return wmiWrapper.ValidateConnect();
                }
                catch (WmiException exception)
                {
                    this._logger.ErrorException(
                        exception,
                        string.Format(CultureInfo.InvariantCulture, "Failed to connect host: {0} as Windows machine.", serverConfiguration.HostName));
                    return false;
                }
            }
        }

        /// <summary>
        /// The session runs without a TTY and never elevates commands. Without checkAdmin, getting
        /// past construction with no SshException counts as success; with it, the user must also
        /// have sudo rights.
        /// </summary>
        private bool TryConnectLinux(O3EServerConfiguration serverConfiguration, bool checkAdmin)
        {
            try
            {
                var parameters = new SshSessionParameters
                {
                    Host = serverConfiguration.HostName,
                    Timeout = 120,
                    Port = serverConfiguration.OSPort == 0 ? DefaultSshPort : serverConfiguration.OSPort,
                    Password = serverConfiguration.AdminPassword,
                    UserName = serverConfiguration.AdminUserName
                };
                using (var machine = new RemoteLinuxMachine(parameters, SshChannelType.NoTty, ElevationRequestStrategy.NeverElevateCommand))
                {
                    return !checkAdmin || machine.CheckIfUserHasSudoPrivileges();
                }
            }
            catch (Common.Contracts.Ssh.SshException exception)
            {
                this._logger.ErrorException(
                    exception,
                    string.Format(CultureInfo.InvariantCulture, "Failed to connect host: {0} as Linux machine.", serverConfiguration.HostName));
                return false;
            }
        }

        /// <summary>
        /// Reads every subkey of the server namespace by name. A setting that fails to load is
        /// logged and skipped. The exception is rethrown only when the failing name is the last one
        /// and nothing loaded before it. For three names where all fail, the third rethrows; if the
        /// first loads, later failures are only logged.
        /// </summary>
        private IDictionary<string, O3EServerConfiguration> ReadAllServerConfigurations()
        {
            var result = new Dictionary<string, O3EServerConfiguration>();
            using (var reader = this._serverConfigurationService.GetReader())
            {
                var serverNames = this._serverConfigurationService.GetSubkeyNames();
                foreach (var serverName in serverNames)
                {
                    try
                    {
                        var setting = reader.ReadSetting<O3EServerConfiguration>(serverName);
                        result.Add(serverName, setting);
                    }
                    catch (Exception exception)
                    {
                        this._logger.DebugException(exception, "Failed to load settings for server '{0}'", serverName);

                        if (serverName == serverNames.Last() && !result.Any())
                        {
                            throw;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Invalid configurations are logged and skipped. Each server is added to storage before
        /// its session starts, so it is registered and observed even when InitializeSession fails.
        /// Only O3EException is caught there; any other exception ends the loop and reaches
        /// Initialize, which reports the failure.
        /// </summary>
        private void InitializeServers()
        {
            IDictionary<string, O3EServerConfiguration> configurationItems = this.ReadAllServerConfigurations();

            foreach (KeyValuePair<string, O3EServerConfiguration> configurationItem in configurationItems)
            {
                if (!IsConfigurationValid(configurationItem.Value))
                {
                    this._logger.Error("Corrupted server configuration with id '{0}' was skipped.", configurationItem.Value.ServerId);
                    continue;
                }

                IO3EServer o3EServer = this._serverFactory.Create(this._serverConfigurationService, configurationItem.Value);
                this._servers.Add(configurationItem.Value.ServerId, o3EServer);

                try
                {
                    o3EServer.InitializeSession();
                }
                catch (O3EException exception)
                {
                    this._logger.ErrorException(exception, "Failed to initialize session for server with host '{0}'", o3EServer.Configuration.HostName);
                }
            }
        }

        /// <summary>
        /// Records the server id of each newly added repository from the provider's current
        /// repositories; an id seen again overwrites its entry.
        /// </summary>
        private void OnRepositoryAdded(object sender, RepositoryEventArgs repositoryEventArgs)
        {
            foreach (var repository in this._repositoriesProvider.O3EPhantomRepositories.Values.Where(x => repositoryEventArgs.RepositoryIds.Contains(x.Id)))
            {
                this._serverIdsOfRepositories[repository.Id] = repository.Configuration.ServerId;
            }
        }

        private void OnRepositoryRemoved(object sender, RepositoryEventArgs repositoryEventArgs)
        {
            // The removed repositories have already left the provider, so their servers are the
            // ones noted when they were added. Such a server is deleted once it hosts no
            // repository; servers that hosted none of the removed repositories are kept. ToList
            // takes a snapshot because DeleteServer removes items from this collection during the
            // loop.
            var serverIds = new List<Guid>();
            foreach (var repositoryId in repositoryEventArgs.RepositoryIds)
            {
                Guid serverId;
                // Repositories whose add was never seen by this service have no entry and are
                // skipped.
                if (this._serverIdsOfRepositories.TryRemove(repositoryId, out serverId))
                {
                    serverIds.Add(serverId);
                }
            }

            foreach (var server in this.Servers.Values.ToList().Where(
                server => serverIds.Contains(server.Configuration.ServerId) && !server.HostedRepositories.Any()))
            {
                this.DeleteServer(server.Configuration.ServerId);
            }
        }

        /// <summary>
        /// A local name becomes the local IP, or stays as given if that IP is empty: for example
        /// "localhost" with no local IP returns "localhost". Any other name is returned as whatever
        /// GetIPAddress yields.
        /// </summary>
        private static string NormalizeHostname(string host)
        {
            if (host.IsLocalHostStatic())
            {
                var ip = NetworkHelper.GetLocalIPStatic();

                if (!string.IsNullOrEmpty(ip))
                {
                    return ip;
                }

                // fall through
            }
            else
            {
                return NetworkHelper.GetIPAddress(host);
            }

            // default
            return host;
        }

        /// <summary>
        /// A configuration counts as valid when it exists and has a non-empty HostName;
        /// FindServerByHostName, CreateServer and InitializeServers rely on this test.
        /// </summary>
        private static bool IsConfigurationValid(O3EServerConfiguration configuration)
        {
            return configuration != null && !string.IsNullOrEmpty(configuration.HostName);
        }

        /// <summary>
        /// Method checks if configuration is defined fully.
        /// </summary>
        private static bool IsConfigurationFull(O3EServerConfiguration configuration)
        {
            // A full configuration is always also a valid one; CreateServer uses this to decide
            // whether the host is probed and admin rights verified.
            return IsConfigurationValid(configuration) && !string.IsNullOrEmpty(configuration.AdminUserName) && !string.IsNullOrEmpty(configuration.AdminPassword);
        }
    }
}
