/*
 * Keeps the list of storage servers both in memory and in a configuration namespace that holds one
 * setting per server id, and answers host, credential and limit queries against it. At startup,
 * Initialize reads every stored setting, builds each server through the factory and adds it to the
 * storage. The storage's ItemAdded event starts a status observer, which is disposed when
 * ItemDeleted reports the same id. Repository events from the provider record which server each
 * repository uses, so deleting a repository can also delete a server that no longer hosts
 * anything. Host names are resolved to IP addresses before lookup, and stored credentials of a
 * server that is not offline or in error are preferred over credentials a caller passes.
 */
namespace Replay.Core.Implementation.O3E.ServerManagement
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Replay.Common.O3E.Contracts;
    using Replay.Common.O3E.Contracts.Storage;
    using Replay.Common.O3E.Implementation;
    using Replay.Common.Contracts;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Core.Contracts;
    using Replay.Core.Contracts.O3E;
    using Replay.Core.Contracts.O3E.ServerManagement;
    using Replay.Core.Contracts.Repositories;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Contracts.Services;
    using Replay.ServiceHost.Implementation.Configuration;
    using Replay.Logging;
    using Replay.Core.Implementation.O3E.DR;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We've worked hard to make this warning!")]
    public class O3EServerService : IO3EServerService, IDeferredInitializationService, IService, IDisposable, IBackupableService
    {
        /// <summary>
        /// This name serves both as the child configuration namespace that holds one setting per
        /// server and as the object name inside backup containers. SaveConfiguration,
        /// RestoreConfiguration and ReadServerConnectionInfosFromBackupLocation therefore all use
        /// the same entry.
        /// </summary>
        private const string R3ServersConfigurationName = "R3Servers";
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IO3EServerStorage _servers;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly IO3EServerFactory _serverFactory;
        private readonly IConfigurationService _serverConfigurationService;
        private readonly IServicesConfigurationBackupContainerFactory _configurationBackupContainerFactory;
        private readonly IO3EServerStatusObserverFactory _observerFactory;
        private readonly IO3ESessionFactory _sessionFactory;

        /// <summary>
        /// The server of each added repository, kept so that it is still known once the
        /// repository has left the provider.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Guid> _serverIdsOfRepositories = new ConcurrentDictionary<Guid, Guid>();

        public O3EServerService(
            IConfigurationService configurationService,
            IRepositoriesProvider repositoriesProvider,
            IO3EServerFactory serverFactory,
            IServicesConfigurationBackupContainerFactory configurationBackupContainerFactory,
            IO3EServerStatusObserverFactory observerFactory,
            IO3EServerStorage serverStorage,
            IO3ESessionFactory sessionFactory)
        {
            _repositoriesProvider = repositoriesProvider;
            // All server settings live under this child namespace. The same service object is
            // passed to the server factory, so every server built here shares it.
            _serverConfigurationService = configurationService.OpenChildNamespace(R3ServersConfigurationName);
            _serverFactory = serverFactory;
            _configurationBackupContainerFactory = configurationBackupContainerFactory;
            _observerFactory = observerFactory;
            _servers = serverStorage;
            _sessionFactory = sessionFactory;

            // This subscription is made before any server is added, so every server that
            // CreateServer or InitializeServers adds gets a status observer.
            _servers.ItemAdded += OnServerAdded;
            // When a repository is deleted, its server is removed with it once that server hosts
            // no repositories.
            _repositoriesProvider.RepositoryAdded += OnRepositoryAdded;
            _repositoriesProvider.RepositoryDeleted += OnRepositoryRemoved;
        }

        public event EventHandler ServiceInitializationSucceeded;

        public event ErrorEventHandler ServiceInitializationFailed;

        public IO3EServerProvider Servers { get { return _servers; } }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's needed.")]
        public void Initialize()
        {
            // Errors from InitializeServers are not rethrown, and callers learn the outcome only
            // through the two events. Servers whose session fails to open are handled inside
            // InitializeServers, so ServiceInitializationSucceeded can still be raised in that
            // case.
            try
            {
                InitializeServers();
                if (ServiceInitializationSucceeded != null)
                {
                    ServiceInitializationSucceeded(this, EventArgs.Empty);
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to initialize Acme storage server service.");
                if (ServiceInitializationFailed != null)
                {
                    ServiceInitializationFailed(this, new ErrorEventArgs(exception));
                }
            }
        }

        public void ValidateServerRestrictions(string serverHostName)
        {
            var existingServer = FindServerByHostName(NormalizeHostname(serverHostName));

            // A host that is already registered passes whatever the count, since no new server
            // will be added for it.
            if (existingServer != null)
            {
                return;
            }

            // At most three servers are allowed. With three registered, a new host gives 3 + 1 = 4
            // > 3 and throws; with two registered it gives 3 and passes.
            if (_servers.Keys.Count() + 1 > 3)
            {
                throw new InvalidOperationException(O3ELocalization.O3EServersLimitReached);
            }
        }

        public void ValidateRepositoryRestrictions(string serverHostName)
        {
            var existingServer = FindServerByHostName(NormalizeHostname(serverHostName));

            // An unknown host hosts no repositories yet, so it passes here; its server count is
            // checked separately by ValidateServerRestrictions.
            if (existingServer == null)
            {
                return;
            }

            // At most ten repositories are allowed per server. A server hosting ten gives 11 > 10
            // and throws, while one hosting nine passes.
            if (existingServer.HostedRepositories.Count() + 1 > 10)
            {
                throw new InvalidOperationException(O3ELocalization.O3ERepositoriesLimitReached);
            }
        }

        public void CreateServer(O3EServerConfiguration configuration, bool withPausedObservation)
        {
            // Observation starts when the server is added; there is nothing to pause here.
            CreateServer(configuration);
        }

        public void CreateServer(O3EServerConfiguration configuration)
        {
            // A null configuration, or one without a host name, is rejected before anything else
            // is checked.
            if (!IsConfigurationValid(configuration))
            {
                throw new InvalidOperationException(O3ELocalization.MalformedConnectionInfo);
            }

            // Duplicates are refused by id, and by host name compared case-insensitively. The
            // stored host names are compared as written, without being resolved to IP addresses.
            if (_servers.ContainsKey(configuration.ServerId) || _servers.Values.Any(x => string.Equals(x.Configuration.HostName, configuration.HostName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(O3ELocalization.ServerAlreadyExists);
            }

            // Admin credentials only change what is logged; the configuration is stored the same
            // way in both cases.
            if (IsConfigurationFull(configuration))
            {
                _logger.Warn("We got administrative credentials for DR server. Very strange!");
            }
            else
            {
                _logger.Trace("Creating Acme storage server without administrative credentials in configuration.");
            }

            // The server is added to storage before its setting is written. Add raises ItemAdded,
            // and that event creates the server's status observer.
            var server = _serverFactory.Create(_serverConfigurationService, configuration);
            _servers.Add(configuration.ServerId, server);

            // The setting is stored under the id string. ReadAllServerConfigurations finds it
            // under that key at the next startup, and DeleteServer removes the same key.
            _serverConfigurationService.WriteSingleSetting(configuration.ServerId.ToString(), configuration);
        }

        public void DeleteServer(Guid serverId)
        {
            // Repositories still using the server only cause a warning; the server is deleted
            // regardless.
            if (_repositoriesProvider.O3ERepositories.Values.Any(x => x.Configuration.ServerId == serverId))
            {
                _logger.Warn("Will delete server which is still in use by some of the repositories.");
            }

            // Deleting from storage disposes the server and raises ItemDeleted, which disposes its
            // observer. An unknown id leaves storage unchanged, but the setting removal below
            // still runs.
            _servers.Delete(serverId);

            _serverConfigurationService.DeleteSingleSetting(serverId.ToString());
        }

        public IO3EServer FindServerByHostName(string hostName)
        {
            // Configurations without a host name never match. The match is a plain
            // case-insensitive string comparison, so callers resolve the name first, through
            // NormalizeHostname or the NetworkHelper calls used elsewhere in this class.
            return _servers.Values
                .FirstOrDefault(x => IsConfigurationValid(x.Configuration) && string.Equals(x.Configuration.HostName, hostName, StringComparison.OrdinalIgnoreCase));
        }

        public O3EServerConfigurationCollection ReadServerConnectionInfosFromBackupLocation(ConfigurationBackupLocation configurationBackupLocation)
        {
            // This reads the server list that SaveConfiguration wrote, taking it from the
            // container section that belongs to this service type.
            var configurationBackupContainer = _configurationBackupContainerFactory.Open(configurationBackupLocation);

            using (var container = configurationBackupContainer.GetContainerForService(GetType()))
            {
                var restoredServerInfos =
                    container.ReadObject<O3EServerConfigurationCollection>(R3ServersConfigurationName);

                return restoredServerInfos;
            }
        }

        public void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // The list is taken from the servers in storage, not from the configuration store.
            // Settings that failed validation at startup were never added to storage, so they are
            // not saved.
            var serverConfigurations = _servers.Values.Select(x => x.Configuration).ToList();
            var serverConfigurationCollection = new O3EServerConfigurationCollection(serverConfigurations);
            servicesConfigurationBackupContainer.WriteObject(serverConfigurationCollection, R3ServersConfigurationName);
        }

        public void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Only the stored settings are written back: servers already in storage are not
            // touched, and settings whose ids are absent from the backup stay in place.
            // InitializeServers picks the restored settings up the next time it reads them.
            var restoredServerInfos = servicesConfigurationBackupContainer.ReadObject<O3EServerConfigurationCollection>(R3ServersConfigurationName);

            foreach (var configuration in restoredServerInfos)
            {
                _serverConfigurationService.WriteSingleSetting(configuration.ServerId.ToString(), configuration);
            }
        }

        public bool CheckIfServerHasSavedCredentials(string host)
        {
            // A local host name becomes the local IP and any other name is resolved to an address,
            // so it can be compared with the stored host names.
            var searchHostName = NetworkHelper.IsLocalHostStatic(host) ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(host);

            var existing = FindServerByHostName(searchHostName);
            // Credentials count as saved only when a user name is set and the user name and
            // password are not both equal, case-insensitively, to the literal pair here. A server
            // with no stored user name returns false without opening a session.
            if (existing != null && !string.IsNullOrEmpty(existing.Configuration.O3EUserName) && (!string.Equals(existing.Configuration.O3EUserName, "backup_user", StringComparison.OrdinalIgnoreCase) || !string.Equals(existing.Configuration.O3EPassword, "<default-password>", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // The stored credentials are proven by opening a session and listing storage
                    // groups. An O3EException gives false, while any other exception reaches the
                    // caller.
                    using (var session = _sessionFactory.Create(existing.Configuration.O3ECredentials))
                    {
                        session.GetStorageGroups();
                        return true;
                    }
                }
                catch (O3EException e)
                {
                    _logger.ErrorException(e, "Failed to check o3e credentials.");
                    return false;
                }
            }

            return false;
        }

        public void ChangeServerO3ECredentials(O3ECredentials credentials)
        {
            try
            {
                // The new credentials are tested with a throwaway session before anything is
                // changed. A failed login therefore leaves the server's configuration untouched.
                var existing = FindServerByHostName(NormalizeHostname(credentials.Host));
                using (var session = _sessionFactory.Create(credentials))
                {
                    session.GetStorageGroups();
                }

                existing.Configuration.O3EUserName = credentials.User;
                existing.Configuration.O3EPassword = credentials.Password;
                existing.Configuration.OstPort = credentials.OstPort;
                existing.UpdateConfiguration();
            }
            catch (O3EException e)
            {
                _logger.ErrorException(e, "Failed to check o3e credentials.");
                // InvalidNetworkCredentials maps to the InvalidCredentials message; every other
                // error code is reported as the device being unreachable.
                switch (e.ErrorCode)
                {
                    case Replay.Common.O3E.Contracts.O3EFileSystem.Data.ErrorCode.InvalidNetworkCredentials:
                        throw new InvalidOperationException(O3ELocalization.InvalidCredentials);
                    default:
                        throw new InvalidOperationException(O3ELocalization.DeviceIsNotReachable);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's needed.")]
        public bool InitializeOnCoreStarting()
        {
            // Returns true only when at least one server setting could be read. A read failure is
            // logged and reported as false instead of being thrown.
            try
            {
                var serverConfigurations = ReadAllServerConfigurations();
                return serverConfigurations.Count != 0;
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to read Acme storage server configurations from registry.");
                return false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public O3EPluginVersionInfo GetPluginVersion()
        {
            return O3ELibrary.GetInstance().LibraryVersionInfo;
        }

        public O3ENameCollection GetNonemptyStorageGroups(O3EServerConfiguration serverConfiguration)
        {
            var nameCollection = new O3ENameCollection();
            // Uses the stored credentials of a known server that is not offline or in error;
            // otherwise it uses the credentials in the given configuration.
            var credentialsToUse = GetCredentialsToUse(serverConfiguration.O3ECredentials);

            using (var session = MakeSession(credentialsToUse))
            {
                // Each group is opened and kept in the result only when it lists at least one
                // device. Each opened group is disposed before the next one is opened.
                foreach (var group in session.GetStorageGroups())
                {
                    using (var storage = session.OpenStorageGroup(group))
                    {
                        if (storage.Devices.Any())
                        {
                            nameCollection.Add(group);
                        }
                    }
                }
            }

            return nameCollection;
        }

        public O3ENameCollection GetDevices(O3EServerConfiguration serverConfiguration, string storageGroup)
        {
            // This makes the same credential choice as GetCredentialsToUse, but starts from the
            // configuration's host name instead of the host held in the credentials.
            var searchHostName = NetworkHelper.IsLocalHostStatic(serverConfiguration.HostName) ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(serverConfiguration.HostName);

            var existing = FindServerByHostName(searchHostName);
            var credentialsToUse = existing != null && !ServerStateExtensions.IsOfflineOrError(existing.ServerState) ? existing.Configuration.O3ECredentials
                : serverConfiguration.O3ECredentials;

            using (var session = MakeSession(credentialsToUse))
            {
                using (var storage = session.OpenStorageGroup(storageGroup))
                {
                    // The device names are copied into the collection before the group and the
                    // session are disposed.
                    return new O3ENameCollection(storage.Devices.ToList());
                }
            }
        }

        public O3ECredentials GetCredentialsToUse(O3ECredentials passedCredentials)
        {
            var searchHostName = NetworkHelper.IsLocalHostStatic(passedCredentials.Host) ? NetworkHelper.GetLocalIPStatic() : NetworkHelper.GetIPAddress(passedCredentials.Host);

            var existing = FindServerByHostName(searchHostName);
            // For a host that resolves to a registered server in an online state, the stored
            // credentials win even if the caller passed different ones. For an unknown host, or
            // one whose server is offline or in error, the passed credentials are returned
            // unchanged.
            var credentialsToUse = existing != null && !ServerStateExtensions.IsOfflineOrError(existing.ServerState) ? existing.Configuration.O3ECredentials
                : passedCredentials;
            return credentialsToUse;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribes from the repository events and disposes the storage, which deletes
            // every server and so disposes their observers. Any exception is logged at debug level
            // instead of leaving Dispose.
            try
            {
                if (disposing)
                {
                    _repositoriesProvider.RepositoryAdded -= OnRepositoryAdded;
                    _repositoriesProvider.RepositoryDeleted -= OnRepositoryRemoved;
                    _servers.Dispose();
                }
            }
            catch (Exception exception)
            {
                _logger.DebugException(exception, "Dispose of O3EServerService threw an exception.");
            }
        }

        private IO3ESession MakeSession(O3ECredentials credentials)
        {
            IO3ESession session;
            try
            {
                session = _sessionFactory.Create(credentials);
            }
            catch (ArgumentException)
            {
                // If the factory rejects the credentials with an ArgumentException, a session is
                // opened from the host alone. Other exceptions propagate to the caller.
                session = _sessionFactory.Create(credentials.Host);
            }

            return session;
        }

        private void OnServerAdded(object sender, ItemChangedEventArgs<Guid> eventArgs)
        {
            // The indexer throws for an unknown id, but ItemAdded is raised only after the server
            // has entered the pool, so the id is present here.
            IDisposable observer = _observerFactory.Create(Servers[eventArgs.ItemId]);

            // The handler captures the observer and disposes it when ItemDeleted reports the same
            // id. It then clears the captured variable, so a later event for that id does nothing.
            EventHandler<ItemChangedEventArgs<Guid>> serverDeleted = (innerSender, innerArgs) =>
            {
                if (innerArgs.ItemId == eventArgs.ItemId && observer != null)
                {
                    observer.Dispose();
                    observer = null;
                }
            };

            _servers.ItemDeleted += serverDeleted;
        }

        private IDictionary<string, O3EServerConfiguration> ReadAllServerConfigurations()
        {
            var serverConfigurations = new Dictionary<string, O3EServerConfiguration>();

            // The reader is opened before the subkey names are listed and stays open while each
            // setting is read.
            using (var reader = _serverConfigurationService.GetReader())
            {
                var subkeyNames = _serverConfigurationService.GetSubkeyNames();
                foreach (var subkeyName in subkeyNames)
                {
                    try
                    {
                        // Each subkey is the id string a server setting was written under. A
                        // subkey that fails to load is logged and skipped.
                        var configuration = reader.ReadSetting<O3EServerConfiguration>(subkeyName);
                        serverConfigurations.Add(subkeyName, configuration);
                    }
                    catch (Exception exception)
                    {
                        _logger.DebugException(exception, "Failed to load settings for server '{0}'", subkeyName);

                        // We should rethrow if we were unable to load any settings for all servers (there is something wrong with registry?)
                        if (subkeyName == subkeyNames.Last() && !serverConfigurations.Any())
                        {
                            // Rethrows only when the failing subkey is the last one and nothing
                            // has loaded so far. If subkeys A and B both fail, B's failure is
                            // thrown; if A loaded, B's failure is swallowed; if the last one
                            // loads, earlier failures are swallowed as well.
                            throw;
                        }
                    }
                }

                return serverConfigurations;
            }
        }

        private void InitializeServers()
        {
            var serverConfigurations = ReadAllServerConfigurations();

            foreach (var pair in serverConfigurations)
            {
                // An invalid entry is logged by id and left in the store, but it is never added to
                // storage.
                if (!IsConfigurationValid(pair.Value))
                {
                    _logger.Error("Corrupted server configuration with id '{0}' was skipped.", pair.Value.ServerId);

                    continue;
                }

                var server = _serverFactory.Create(_serverConfigurationService, pair.Value);
                _servers.Add(pair.Value.ServerId, server);

                // The server was added before its session opens, so a server whose session fails
                // stays registered with its observer. Only O3EException is caught here; any other
                // error ends the loop and reaches Initialize.
                try
                {
                    server.InitializeSession();
                }
                catch (O3EException exception)
                {
                    _logger.ErrorException(exception, "Failed to initialize session for server with host '{0}'", server.Configuration.HostName);
                }
            }
        }

        private void OnRepositoryAdded(object sender, RepositoryEventArgs repositoryEventArgs)
        {
            // Only repositories found among the provider's O3E repositories are recorded, so other
            // kinds of repository in the event are ignored. A repeated id overwrites its earlier
            // entry.
            foreach (var repository in _repositoriesProvider.O3ERepositories.Values.Where(x => repositoryEventArgs.RepositoryIds.Contains(x.Id)))
            {
                _serverIdsOfRepositories[repository.Id] = repository.Configuration.ServerId;
            }
        }

        private void OnRepositoryRemoved(object sender, RepositoryEventArgs repositoryEventArgs)
        {
            // The deleted repositories have already left the provider, so their servers are the
            // ones noted when they were added. Such a server is removed once it hosts no
            // repository; servers that hosted none of the deleted repositories are kept.
            var serverIds = new List<Guid>();
            foreach (var repositoryId in repositoryEventArgs.RepositoryIds)
            {
                Guid serverId;
                // Repository ids that OnRepositoryAdded never recorded are skipped, so their
                // servers are not considered for deletion.
                if (_serverIdsOfRepositories.TryRemove(repositoryId, out serverId))
                {
                    serverIds.Add(serverId);
                }
            }

            var servers = Servers.Values.ToList();
            // For example, if repositories R1 and R2 are on server S, deleting R1 keeps S because
            // it still hosts R2, and deleting R2 later removes S.
            var serversToDelete = servers.Where(server => serverIds.Contains(server.Configuration.ServerId) && !server.HostedRepositories.Any());

            foreach (var server in serversToDelete)
            {
                DeleteServer(server.Configuration.ServerId);
            }
        }

        /// <summary>
        /// A local host name maps to the local IP, falling back to the given name when no local IP
        /// is found. Any other name goes through GetIPAddress.
        /// </summary>
        private static string NormalizeHostname(string host)
        {
            if (NetworkHelper.IsLocalHostStatic(host))
            {
                var localIpAddress = NetworkHelper.GetLocalIPStatic();
                return !string.IsNullOrEmpty(localIpAddress) ? localIpAddress : host;
            }
            else
            {
                return NetworkHelper.GetIPAddress(host);
            }
        }

        /// <summary>
        /// A configuration is valid when it is non-null and has a non-empty host name; its
        /// credentials are not checked.
        /// </summary>
        private static bool IsConfigurationValid(O3EServerConfiguration configuration)
        {
            return configuration != null && !string.IsNullOrEmpty(configuration.HostName);
        }

        private static bool IsConfigurationFull(O3EServerConfiguration configuration)
        {
            // Full additionally needs both the admin user name and the admin password. In this
            // class it only selects the log message in CreateServer.
            return IsConfigurationValid(configuration) && !string.IsNullOrEmpty(configuration.AdminUserName) && !string.IsNullOrEmpty(configuration.AdminPassword);
        }
    }
}
