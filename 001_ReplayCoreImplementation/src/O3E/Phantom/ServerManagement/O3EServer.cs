/*
 * Manages one storage server entry. It keeps the server's configuration persisted through the
 * configuration service, opens and closes a session to the server, tracks its ServerState, and
 * runs administrative actions through a lazily created back-end service manager. Every
 * configuration change goes through UpdateConfiguration, which writes the setting, resets the
 * service manager and the validated-access flag, and raises ServerConfigurationChanged; if a
 * handler throws, it restores the previously stored setting. Session opening, closing and health
 * checks are serialized on _theLock. ValidateAndFixSessionIfNeeded checks the server status and
 * each mounted hosted repository, and on failure closes the session and reconnects through a
 * host-probing step that may rewrite HostName. Administrative calls first pass
 * ValidateAccessToServer, which requires full connection info, a service manager and admin
 * privileges, and caches success until the next invalidation.
 */
namespace Replay.Core.Implementation.O3E.Phantom.ServerManagement
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Replay.Common.O3E.Phantom.Contracts;
    using Replay.Common.O3E.Phantom.Contracts.Storage;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.O3E.Phantom.Implementation;
    using Replay.Core.Contracts.O3E.Phantom;
    using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
    using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
    using Replay.Core.Contracts.Repositories;
    using Replay.Logging;
    using ILogger = Replay.Logging.ILogger;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Configuration;

    /// <summary>
    /// O3E server.
    /// </summary>
    public class O3EServer : IO3EServer, IDisposable
    {
        private readonly IConfigurationService _configurationService;
        private readonly IO3EBackEndSettingsServiceFactory _settingsServiceFactory;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IO3ESessionFactory _sessionFactory;

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Serializes session opening, closing and health checks, and the one-time access
        /// validation in ValidateAccessToServer.
        /// </summary>
        private readonly object _theLock = new object();

        /// <summary>
        /// Created lazily by TryCreateServiceManager. InvalidateAccessToServer sets it to null
        /// whenever configuration is persisted or a session opens or closes, so the next
        /// administrative call rebuilds it from the current configuration.
        /// </summary>
        private IO3EBackEndServiceManager _serviceManager;
        private O3EServerConfiguration _configuration;
        /// <summary>
        /// Volatile so ValidateAccessToServer can skip the lock once access has passed; it is
        /// cleared together with _serviceManager.
        /// </summary>
        private volatile bool _accessToServerValidated;
        private O3EServerVersionInfo _versionInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="O3EServer"/> class.
        /// </summary>
        /// <param name="configurationService">A reference to the service that provide configuration access.</param>
        /// <param name="settingsServiceFactory">A reference to the factory that creates server settings service.</param>
        /// <param name="configuration">COnfiguration to use.</param>
        /// <param name="repositoriesProvider">Repository provider for this server.</param>
        /// <param name="sessionFactory">O3e server session factory.</param>
        public O3EServer(
            IConfigurationService configurationService,
            IO3EBackEndSettingsServiceFactory settingsServiceFactory,
            O3EServerConfiguration configuration,
            IRepositoriesProvider repositoriesProvider,
            IO3ESessionFactory sessionFactory)
        {
            _configurationService = configurationService;
            _settingsServiceFactory = settingsServiceFactory;
            _repositoriesProvider = repositoriesProvider;
            _sessionFactory = sessionFactory;

            // Goes through the setter, so the configuration is persisted and access invalidated;
            // no handler can be subscribed yet, so the change event reaches nobody.
            this.Configuration = configuration;
            // Starts as ConnectionIssue until a session reports a real status.
            this.ServerState = ServerState.ConnectionIssue;

            // Must follow the Configuration assignment, because the setter's invalidation nulls
            // _serviceManager. A false result is not fatal, since HasAdministrativeCredentials and
            // ValidateAccessToServer retry the creation.
            TryCreateServiceManager();

            this.ServerObservationActive = true;
        }

        /// <summary>
        /// Event fired when server configuration is changed.
        /// </summary>
        public event EventHandler<O3EServerConfigurationChangedEventArgs> ServerConfigurationChanged;

        /// <summary>
        /// Gets or sets the configuration of this server.
        /// </summary>
        public O3EServerConfiguration Configuration 
        {
            get
            {
                return _configuration;
            }
            set
            {
                // Assigning always persists the value and raises ServerConfigurationChanged. If a
                // handler throws, the field is reverted to the previously stored setting and the
                // exception propagates.
                _configuration = value;
                UpdateConfiguration();
            }
        }

        /// <summary>
        /// Gets or sets general access to underlying session. Primarily used by repositories.
        /// </summary>
        public IO3ESession Session { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the server connection info is fully configured.
        /// </summary>
        public bool IsFullyConfigured
        {
            get
            {
                // All four connection fields are required; while any is missing,
                // TryCreateServiceManager returns false and ValidateAccessToServer throws.
                return
                    !string.IsNullOrEmpty(this.Configuration.HostName) &&
                    !string.IsNullOrEmpty(this.Configuration.AdminPassword) &&
                    !string.IsNullOrEmpty(this.Configuration.AdminUserName) &&
                    this.Configuration.OperationSystem != OSType.Unknown;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has proper administrative credentials.
        /// </summary>
        public bool HasAdministrativeCredentials
        {
            get
            {
                // Short-circuit order matters: the manager is created on demand only when
                // configuration is complete, and the privilege check runs only once a manager
                // exists. A creation failure yields false rather than an exception.
                return this.IsFullyConfigured &&
                    (_serviceManager != null || TryCreateServiceManager()) &&
                    _serviceManager.CheckAdministratorPrivileges(this.Configuration.AdminUserName, this.Configuration.AdminPassword);
            }
        }

        /// <summary>
        /// Server summary information.
        /// Not to be used directly by resource management. 
        /// Its purpose is strictly UI display/monitoring.
        /// </summary>
        public O3EServerSummaryInfo SummaryInfo
        {
            get
            {
                // Only repositories whose ServerId equals this server's count as hosted.
                List<IO3ERepository> hostedRepositories =
                    (from x in _repositoriesProvider.O3EPhantomRepositories
                     where x.Value.Configuration.ServerId == this.Configuration.ServerId
                     select x.Value).ToList();
                // Repositories sharing a RepositoryPath are grouped, and only the first of each
                // group contributes storage groups, so a shared path is not counted twice.
                List<O3EStorageGroupInfo> storageGroupInfos =
                    hostedRepositories.GroupBy(x => x.RepositoryPath).
                        Select(x => x.FirstOrDefault()).
                        Where(x => x != null).
                        SelectMany(x => x.StorageGroupsInfoOrDefaults).ToList();
                // Default stats are used when there is no session or when reading them throws an
                // O3EException, so a summary is still produced.
                ServerStats serverStats = new ServerStats();
                try
                {
                    serverStats = this.Session?.ServerStats ?? serverStats;
                }
                catch (O3EException ex)
                {
                    _logger.TraceException(ex, "Getting O3E sever stats failed");
                }
                // TotalSize is derived as available plus used. For example, 300 available and 700
                // used give TotalSize 1000, UsedSpace 700 and FreeSpace 300.
                var serverInfo = new O3EServerSummaryInfo
                {
                    Host = this.Configuration.HostName,
                    DisplayName = this.Configuration.HostName,
                    ServerId = this.Configuration.ServerId,
                    ServerState = this.ServerState,
                    RepositoriesInfo = new O3ERepositoryInfoCollection(hostedRepositories.Select(x => x.RepositoryInfoLight)),
                    O3EStorageGroupDisplayInfoCollection = new O3ERepositoryStorageGroupInfoCollection(storageGroupInfos).ToDisplayInfo(),
                    TotalSize = serverStats.PhysicalAvailable + serverStats.PhysicalUsed,
                    UsedSpace = serverStats.PhysicalUsed,
                    FreeSpace = serverStats.PhysicalAvailable,
                    RepositoryPathInfo = this.Configuration.RepositoryPathInfo
                };
                return serverInfo;
            }
        }

        /// <summary>
        /// Gets hosted repositories on given server.
        /// </summary>
        public IEnumerable<IO3ERepository> HostedRepositories
        {
            // The Where is deferred, so each enumeration reflects the provider's current
            // repositories.
            get { return _repositoriesProvider.O3EPhantomRepositories.Values.Where(x => x.Configuration.ServerId == this.Configuration.ServerId); }
        }

        /// <summary>
        /// Gets state of connection with current server.
        /// </summary>
        public ServerState ServerState { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether server observation is active.
        /// </summary>
        public bool ServerObservationActive { get; set; }

        /// <summary>
        /// Gets version info.
        /// </summary>
        public O3EServerVersionInfo VersionInfo
        {
            get
            {
                return _versionInfo;
            }

            private set
            {
                _versionInfo = value;

                // handle updating version stored in configuration.
                if (_versionInfo != null && _versionInfo.Version != null && _versionInfo.Version != this.Configuration.ServerVersion)
                {
                    // Only a non-null version that differs from the stored one is written and
                    // persisted, so reopening a session against the same server version causes no
                    // extra configuration write or change event.
                    this.Configuration.ServerVersion = _versionInfo.Version;
                    UpdateConfiguration();
                }
            }
        }

        /// <summary>
        /// Update server configuration.
        /// </summary>
        public void UpdateConfiguration()
        {
            // This is the value to persist: the setter has already stored it in _configuration,
            // and callers that change Configuration in place also end up here.
            var newConfiguration = _configuration;

            // read current configuration - the configuration can be differnt than before method call
            var configuration = _configurationService.ReadSingleSetting<O3EServerConfiguration>(this.Configuration.ServerId.ToString());

            // write requested configuration and invalidate access
            _configurationService.WriteSingleSetting(this.Configuration.ServerId.ToString(), newConfiguration);
            // A change may alter host or credentials, so the service manager and validated flag
            // are reset and the next administrative call revalidates.
            this.InvalidateAccessToServer();
            
            try
            {
                // Handlers receive the new configuration and the last persisted one.
                this.OnConfigurationChanged(_configuration, configuration);
            }
            catch (Exception)
            {
                // Rollback: the previously stored setting is written back and replaces the
                // in-memory configuration. The access invalidation is not undone, so validation
                // simply reruns later.
                _configurationService.WriteSingleSetting(this.Configuration.ServerId.ToString(), configuration);
                _configuration = configuration;
                throw;
            }
        }

        /// <summary>
        /// Update host environment settings.
        /// </summary>
        public void UpdateHostEnvironmentSettings()
        {
            // Throws InvalidOperationException when connection info is incomplete, no service
            // manager can be created or the admin user lacks privileges. Only after that are the
            // five limits pushed from the configuration, in this order.
            this.ValidateAccessToServer();
            
            _serviceManager.SetMaxClientsValue(this.Configuration.ValueOfMaxClients);
            _serviceManager.SetMaxConnectionsValue(this.Configuration.ValueOfMaxConnections);
            _serviceManager.SetMaxOpenImagesValue(this.Configuration.ValueOfMaxOpenImages);
            _serviceManager.SetMaxReplicationConnectionsValue(this.Configuration.ValueOfMaxReplicationConnections);
            _serviceManager.SetMaxInputOutputThreads(this.Configuration.ValueOfMaxInputOutputThreads);
        }

        /// <summary>
        /// Validate server can and fix session if needed.
        /// </summary>
        /// <returns>The value whether connection is healthy.</returns>
        public bool ValidateAndFixSessionIfNeeded()
        {
            // The lock keeps health checks, session opening and session closing from interleaving.
            lock (_theLock)
            {
                return this.ValidateAndFixSessionIfNeededInternal();
            }
        }

        /// <summary>
        /// Restart services on server.
        /// </summary>
        public void RestartServices()
        {
            // Uses the same validation as UpdateHostEnvironmentSettings, so a failure throws
            // before any restart is attempted.
            this.ValidateAccessToServer();
            _serviceManager.RestartServices();
        }

        /// <summary>
        /// Initialize session
        /// </summary>
        public void InitializeSession()
        {
            lock (_theLock)
            {
                InitializeSessionInternal();
            }
        }

        /// <summary>
        /// Close session
        /// </summary>
        public void CloseSession()
        {
            lock (_theLock)
            {
                CloseSessionInternal();
            }
        }

        /// <summary>
        /// Validates whether server is configured and ready to perform upgrade.
        /// It throws specific exception if it is not.
        /// </summary>
        public void ValidateReadyForUpgrade()
        {
            // Access is checked before installer files, so a misconfigured server reports
            // connection problems first.
            this.ValidateAccessToServer();
            this.ValidateInstallerPath();
        }

        /// <summary>
        /// Performs the disposal of the managed resources.
        /// Diposes the session if any.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs the disposal of the managed resources.
        /// Diposes the session if any.
        /// </summary>
        /// <param name="disposing">true to release managed or false to release unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The session is closed whatever the disposing flag is. CloseSession takes the lock,
            // so disposal waits for a running health check.
            this.CloseSession();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is simple enough")]
        private bool ValidateAndFixSessionIfNeededInternal()
        {
            // With no session, the host is probed and a new session opened. With a session, its
            // health is checked; on failure the session is dropped and this method is re-entered,
            // which then takes this reconnect branch.
            if (this.Session == null)
            {
                try
                {
                    // May rewrite HostName to the address that answered and persist it.
                    if (TryFixServerConnectionInfo())
                    {
                        InitializeSessionInternal();
                        // The server counts as healthy only when its status is operational or
                        // maintenance and every hosted repository passes.
                        ServerState state = this.Session == null
                            ? ServerState.InaccessibleByClient
                            : this.Session.Library.GetServerStatus(this.Configuration.O3ECredentials).ServerState;
                        // A repository that is not mounted counts as healthy. Every hosted
                        // repository must pass, and it yields true when no repository is
                        // hosted.
                        var storagesAreHealthy =
                            this.HostedRepositories.All(x =>
                            {
                                try
                                {
                                    if (x.Status == RepositoryStatus.Mounted)
                                    {
                                        x.VerifyConnectionAlive();
                                    }

                                    return true;
                                }
                                catch (Exception)
                                {
                                    return false;
                                }
                            });
                        if (!state.IsOperationalOrMaintenance() || !storagesAreHealthy)
                        {
                            // Closing sets ConnectionIssue first; the status just read then
                            // overwrites it, so callers see the real reason.
                            CloseSessionInternal();
                            this.ServerState = state;
                            return false;
                        }
                        else
                        {
                            this.ServerState = state;
                            return true;
                        }
                    }
                    else
                    {
                        // No address answered, so any session is closed and the server is marked
                        // inaccessible.
                        CloseSessionInternal();
                        this.ServerState = ServerState.InaccessibleByClient;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    var connectivityException = e as O3EException;

                    _logger.DebugException(e, "Failed to reinitialize connection to o3e.");
                    // A bad-credentials error leaves the session as it is; any other exception
                    // closes it. Either way the server is reported inaccessible and false is
                    // returned.
                    if (connectivityException == null ||
                            connectivityException.ErrorCode != Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.BadCredentials)
                    {
                        CloseSessionInternal();
                    }
                    this.ServerState = ServerState.InaccessibleByClient;
					return false;
                }
            }
            else
            {
                try
                {
                    ServerState state = this.Session == null
                            ? ServerState.InaccessibleByClient
                            : this.Session.Library.GetServerStatus(this.Configuration.O3ECredentials).ServerState;
                    // Same repository check as the reconnect branch: unmounted repositories pass,
                    // and a mounted one fails if VerifyConnectionAlive throws.
                    var storagesAreHealthy =
                        this.HostedRepositories.All(x =>
                        {
                            try
                            {
                                if (x.Status == RepositoryStatus.Mounted)
                                {
                                    x.VerifyConnectionAlive();
                                }

                                return true;
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        });
                    if (!state.IsOperationalOrMaintenance() || !storagesAreHealthy)
                    {
                        CloseSessionInternal();
                        // CloseSessionInternal nulls Session, so this call goes straight to the
                        // reconnect branch and recurses no further. If closing throws, the catch
                        // below reports the server inaccessible.
                        return ValidateAndFixSessionIfNeededInternal();
                    }
                    else
                    {
                        this.ServerState = state;
                        return true; ;
                    }
                }
                catch (Exception e)
                {
                    // Any failure of the status query, the repository check or the close reports
                    // the server inaccessible and returns false.
                    _logger.DebugException(e, "Failed to reinitialize connection to o3e.");
                    this.ServerState = ServerState.InaccessibleByClient;
                    return false;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        private bool TryFixServerConnectionInfo()
        {
            try
            {
                // User, password and port are copied and only Host is chosen here, so probing
                // alternative addresses leaves the stored credentials untouched.
                var o3eCredentials = new O3ECredentials
                {
                    User = this.Configuration.O3ECredentials.User,
                    Password = this.Configuration.O3ECredentials.Password,
                    OstPort = this.Configuration.O3ECredentials.OstPort,
                };

                // Host choice: an empty MachineHostName uses HostName. A local machine name uses
                // this machine's IP; otherwise the name is resolved to an IP, falling back to
                // HostName when that yields nothing.
                if (string.IsNullOrEmpty(Configuration.MachineHostName))
                {
                    o3eCredentials.Host = this.Configuration.HostName;
                }
                else
                {
                    o3eCredentials.Host = this.Configuration.MachineHostName.IsLocalHostStatic() ?
                        NetworkHelper.GetLocalIPStatic() : this.Configuration.MachineHostName.GetIPAddress();

                    o3eCredentials.Host = string.IsNullOrEmpty(o3eCredentials.Host) ? this.Configuration.HostName : o3eCredentials.Host;
                }

                bool success = O3ELibrary.CheckIfServerIsAvailable(o3eCredentials);

                if (!success && !string.Equals(o3eCredentials.Host, this.Configuration.HostName, StringComparison.OrdinalIgnoreCase))
                {
                    // fallback to HostName - needed in case of localhost when Eth standby is down to have reliable connection loosing Eth vIP
                    o3eCredentials.Host = this.Configuration.HostName;
                    success = O3ELibrary.CheckIfServerIsAvailable(o3eCredentials);
                }

                if (!success)
                {
                    // no way to connect to o3e server on any IP
                    return false;
                }

                // A host that answered but differs from HostName becomes the new HostName and is
                // persisted, which also resets the service manager and raises
                // ServerConfigurationChanged.
                if (!string.Equals(o3eCredentials.Host, this.Configuration.HostName, StringComparison.OrdinalIgnoreCase))
                {
                    this.Configuration.HostName = o3eCredentials.Host;
                    this.UpdateConfiguration();
                }

                return true;
            }
            catch (Exception)
            {
                // Any exception, including from name resolution or persisting, counts as an
                // unreachable server.
                return false;
            }
        }

        private void InitializeSessionInternal()
        {
            // Opening is idempotent; an existing session is kept.
            if (this.Session != null)
            {
                return;
            }

            try
            {
                // A missing user or password means default credentials are applied and then
                // persisted once the session is created.
                if (this.Configuration.O3ECredentials.User == null || this.Configuration.O3ECredentials.Password == null)
                {
                    this.UseDefaultCredentials();
                    this.Session = _sessionFactory.Create(this.Configuration.O3ECredentials, this.Configuration.LibraryConfiguration, false);
                    this.UpdateConfiguration();
                }
                else
                {
                    this.Session = _sessionFactory.Create(this.Configuration.O3ECredentials, this.Configuration.LibraryConfiguration, false);
                }
            }
            catch (O3EException e)
            {
                // Due to the issue within O3E credentials when presented with user from local users/groups are mistreated as if they were users
                // from domain we need to fallback to the default user/password when this situation is detected.
                if (e.ErrorCode == Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.BadUserPassword)
                {
                    // Only BadUserPassword triggers this fallback to default credentials, and it
                    // is tried once. A failure of the retry propagates, as does any other O3E
                    // error; on success the fallback credentials are persisted.
                    this.UseDefaultCredentials();
                    this.Session = _sessionFactory.Create(this.Configuration.O3ECredentials, this.Configuration.LibraryConfiguration, false);
                    this.UpdateConfiguration();
                }
                else
                {
                    throw;
                }
            }

            // Setting VersionInfo may persist a changed server version.
            this.VersionInfo = this.Session == null
                ? null
                : this.Session.Library.GetServerVersionInfo(this.Configuration.O3ECredentials);

            this.ServerState = this.Session == null
                ? ServerState.InaccessibleByClient
                : this.Session.Library.GetServerStatus(this.Configuration.O3ECredentials).ServerState;

            // Reset after opening so administrative calls revalidate against the new session.
            this.InvalidateAccessToServer();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw.")]
        private void CloseSessionInternal()
        {
            if (this.Session == null)
            {
                return;
            }

            // Each hosted repository's native connections are dropped before the session is
            // disposed.
            foreach (IO3ERepositoryInternal repository in this.HostedRepositories.Cast<IO3ERepositoryInternal>())
            {
                try
                {
                    repository.UnsafeDropAllNativeConnectionsIfAny();
                }
                catch (O3EException ex)
                {
                    // BadCredentials marks the server inaccessible and rethrows before disposal,
                    // so Session stays set; all other errors are ignored and the loop continues.
                    if (ex.ErrorCode == Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.BadCredentials)
                    {
                        this.ServerState = ServerState.InaccessibleByClient;
                        throw;
                    }

                    // Just ignore other error.
                }
                catch (Exception)
                {
                    // Just ignore other error.
                }
            }

            this.Session.Dispose();
            this.Session = null;
            // A closed session reads as ConnectionIssue until a new status is obtained.
            this.ServerState = ServerState.ConnectionIssue;
            this.InvalidateAccessToServer();
        }

        private void ValidateAccessToServer()
        {
            // Double-checked: the volatile flag lets already-validated callers skip the lock, and
            // the second check inside stops threads that waited from validating again.
            if (!_accessToServerValidated)
            {
                lock (_theLock)
                {
                    if (!_accessToServerValidated)
                    {
                        if (!this.IsFullyConfigured)
                        {
                            throw new InvalidOperationException(O3ELocalization.MalformedConnectionInfo);
                        }

                        // A creation failure throws NoConnectionCouldBeMade; otherwise
                        // HasAdministrativeCredentials below checks privileges with the manager.
                        if (_serviceManager == null)
                        {
                            if (!TryCreateServiceManager())
                            {
                                throw new InvalidOperationException(
                                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    O3ELocalization.NoConnectionCouldBeMade));
                            }
                        }

                        if (!this.HasAdministrativeCredentials)
                        {
                            throw new InvalidOperationException(
                                string.Format(
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    O3ELocalization.ServerManagementNonAdminUser,
                                    this.Configuration.AdminUserName,
                                    this.Configuration.HostName));
                        }

                        // Cached until InvalidateAccessToServer runs, which happens on the next
                        // configuration write or session open or close.
                        _accessToServerValidated = true;
                    }
                }
            }
        }

        private void InvalidateAccessToServer()
        {
            _serviceManager = null;
            _accessToServerValidated = false;
        }

        private void ValidateInstallerPath()
        {
            // Falls back to the working directory when the assembly location has no directory
            // part.
            string currentDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();

            bool filesExist;
            string storageServerInstallDir;
            switch (this.Configuration.OperationSystem)
            {
                case OSType.Windows:
                    // Installers sit beside the assembly's folder: for an assembly in C:\App\bin,
                    // the Windows package is expected at
                    // C:\App\Installers\StorageServer\Windows\Storage-Server.msi. The trailing
                    // separator is required because FilesExistInDirectory joins paths by plain
                    // concatenation.
                    storageServerInstallDir =
                        Path.Combine(Directory.GetParent(currentDirectoryPath).FullName, @"Installers\StorageServer\Windows") +
                        Path.DirectorySeparatorChar;
                    filesExist = FilesExistInDirectory(
                            storageServerInstallDir,
                            new[] { "Storage-Server.msi" });
                    break;
                case OSType.Centos:
                    storageServerInstallDir =
                    Path.Combine(Directory.GetParent(currentDirectoryPath).FullName, @"Installers\StorageServer\Linux") +
                    Path.DirectorySeparatorChar;
                    filesExist = FilesExistInDirectory(
                        storageServerInstallDir,
                        O3EServiceDeploymentConstants.PackagesToInstallCentos);
                    break;
                default:
                    // Any operating system other than these two raises an installation exception.
                    throw new O3EServerInstallationException(O3ELocalization.OperatingSystemUnknown);
            }

            if (!filesExist)
            {
                throw new InvalidOperationException(O3ELocalization.RdsInstallerMissing);
            }
        }

        private static bool FilesExistInDirectory(string directoryPath, params string[] files)
        {
            // True only when every listed file exists; an empty list yields true.
            var result = !files.Any(fileName => !File.Exists(directoryPath + fileName));

            return result;
        }

        /// <summary>
        /// Method is THE method is most critical one to be DoNotCatchGeneralExceptionTypes. Its appropriate behavior is needed for correntn instantiation of the backend class.
        /// </summary>
        /// <returns>True if the service manager was created; otherwise false.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's needed.")]
        private bool TryCreateServiceManager()
        {
            // Without full connection info, no creation is attempted.
            if (!this.IsFullyConfigured)
            {
                return false;
            }

            try
            {
                // The second argument tells the factory whether HostName names this machine. On
                // any exception the failure is logged and _serviceManager keeps its previous
                // value, which may be null.
                _serviceManager = _settingsServiceFactory.Create(this.Configuration, this.Configuration.HostName.IsLocalHostStatic());
                return true;
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Failed to create service manager for service at host: {0}", this.Configuration.HostName);
                return false;
            }
        }

        private void OnConfigurationChanged(O3EServerConfiguration configuration, O3EServerConfiguration oldConfiguration)
        {
            // Handlers run synchronously, so an exception thrown by one reaches
            // UpdateConfiguration and triggers its rollback.
            if (ServerConfigurationChanged != null)
            {
                ServerConfigurationChanged.Invoke(this, new O3EServerConfigurationChangedEventArgs
                {
                    ServerId = this.Configuration.ServerId,
                    Configuration = configuration,
                    OldConfiguration = oldConfiguration,
                });
            }
        }

        private void UseDefaultCredentials()
        {
            // Overwrites the user name and password with fixed defaults and sets the port to 0;
            // callers persist the result through UpdateConfiguration.
            this.Configuration.O3EUserName = "backup_user";
            this.Configuration.O3EPassword = "DEFAULT_PASSWORD_PLACEHOLDER";
            this.Configuration.OstPort = 0;
        }
    }
}
