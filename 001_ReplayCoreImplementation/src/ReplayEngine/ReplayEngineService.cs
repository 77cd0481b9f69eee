/*
 * Runs the replay engine's socket listener, serves its network settings, and decides which Windows
 * users may mount volume images. The constructor initializes the injected socket server.
 * Configuration then flows through the base ConfigurableService hooks: CheckConfigurationIsValid
 * rejects bad settings, the OnInvalidConfiguration handlers repair them through
 * AdjustConfigurationInternal (a free port and a machine IP), and ApplyConfiguration rebinds the
 * listener and caches _address. Ephemeral accounts made per agent are kept in a shared concurrent
 * list that CanUserMountVolume consults and that EphemeralAccountDisposed trims.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Sockets;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Ioc;
using Replay.Core.Contracts;
using Replay.Core.Contracts.EphemeralAccounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Implementation.Metadata;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Hosting;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.ReplayEngine
{
    [DependsOnService(typeof(Contracts.O3E.IO3ERepositoryService))]
    [DependsOnService(typeof (Contracts.O3E.Phantom.IO3ERepositoryService))]
    public sealed class ReplayEngineService :
        ConfigurableService<ReplayEngineConfiguration>,
        IReplayEngineServiceInternal
    {
        public const string ServiceConfigurationName = "ReplayEngine";
        public const string AdministratorsGroupNameParameter = "AdministratorsGroupName";
        /// <summary>
        /// Splits "CONTAINER\NAME" where both parts are word characters; group 1 is the container,
        /// so "BUILTIN\Administrators" gives "BUILTIN" and "DOMAIN1\Group1" gives "DOMAIN1".
        /// </summary>
        private const string RegexContainerGroupTemplate = @"^([\w]*)\\([\w]*)$";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Read once at construction; when true, both the mount permission check and the
        /// administrators group validation are skipped.
        /// </summary>
        private readonly bool _isRunningOnWinPE;

        /// <summary>
        /// Container names treated like the local machine name, so groups under them are looked up
        /// in the machine context rather than a domain.
        /// </summary>
        private readonly string[] _localMachineContainers = { "BUILTIN" };

        private readonly IEphemeralAccountsService _ephemeralAccountsService;
        private readonly ICommonMetadataService _commonMetadataService;

        private IReplayEngineSocketServer _socketServer;

        /// <summary>
        /// Holds every account handed out by GenerateEphemeralAccount until it reports its own
        /// disposal; CanUserMountVolume matches callers against it.
        /// </summary>
        private ConcurrentList<IReplayEngineEphemeralAccount> _ephemeralAccounts;

        /// <summary>
        /// Set by ApplyConfiguration and refreshed by the IpAddress getter when the address is
        /// automatic.
        /// </summary>
        private IPAddress _address;

        public ReplayEngineService (IConfigurationService configurationService, IEphemeralAccountsService ephemeralAccountsService,
            IReplayEngineSocketServer socketServer, ISocketConnectionHandlerFactory socketConnectionHandlerFactory,
            ICommonMetadataService commonMetadataService)
            : base(configurationService, ServiceConfigurationName)
        {
            _isRunningOnWinPE = CoreMetadataService.IsRunningOnWinPE();
            _ephemeralAccountsService = ephemeralAccountsService;
            _commonMetadataService = commonMetadataService;

            _ephemeralAccounts = new ConcurrentList<IReplayEngineEphemeralAccount>();

            _socketServer = socketServer;
            // The handler factory is registered here, before any configuration is applied; the
            // listening endpoint is only set later by ApplyConfiguration.
            _socketServer.Initialize(socketConnectionHandlerFactory);
        }

        public UInt32 PortNumber
        {
            get { return CurrentConfiguration.Port; }
        }

        public UInt32 PreferablePort
        {
            get { return CurrentConfiguration.PreferablePort; }
        }

        public UInt32 IpAddress
        {
            get
            {
                // An automatic address is re-resolved on every read and written back into the
                // current configuration, so it follows the machine's addresses as they change.
                if (CurrentConfiguration.IsIPAddressAutomaticallyDetermined)
                {
                    CurrentConfiguration.IpAddress = ResolveValidIpAddress(CurrentConfiguration.IpAddress);
                    _address = IPAddress.Parse(CurrentConfiguration.IpAddress);
                }

                return BitConverter.ToUInt32(_address.GetAddressBytes(), 0);
            }
        }

        public UInt32 MinimumAsyncIOLength
        {
            get { return CurrentConfiguration.MinimumAsyncIOLength; }
        }

        public string CurrentConfigurationIpAddress
        {
            get { return CurrentConfiguration.IpAddress; }
        }

        public TimeSpan AgentMountNetworkTimeout
        {
            get { return CurrentConfiguration.AgentMountNetworkTimeout; }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Disposing replayEphemeralAccount will make it try to call back into this service to remove itself from the list.  That's wrong")]
        public IReplayEngineEphemeralAccount GenerateEphemeralAccount (Guid agentId)
        {
            // The account is created under the service configuration name; if wrapping or
            // registering it fails below, the raw account is disposed and the exception rethrown.
            IEphemeralAccount account = _ephemeralAccountsService.GenerateEphemeralAccount(ServiceConfigurationName);

            try
            {
                // The wrapper receives this service so that, when disposed, it can call
                // EphemeralAccountDisposed to leave the list.
                var replayEphemeralAccount = new ReplayEngineEphemeralAccount(this, account, agentId);
                _logger.Debug("Created ephemeral account '{0}\\{1}' for use accessing the recovery points of agent '{2}'", 
                    account.Domain, account.UserName, agentId);

                _ephemeralAccounts.Add(replayEphemeralAccount);

                return replayEphemeralAccount;
            }
            catch
            {
                account.Dispose();
                throw;
            }
        }


        public IEnumerable<IReplayEngineConnection> GetCurrentConnections ()
        {
            return _socketServer.GetCurrentReplayEngineConnections();
        }

        public void ConfigureSocket (ISocket socket)
        {
            socket.ReadTimeout = CurrentConfiguration.ReadTimeout;
            socket.WriteTimeout = CurrentConfiguration.WriteTimeout;
            // Buffer sizes are stored unsigned in configuration and cast to int for the socket.
            socket.ReceiveBufferSize = (int)CurrentConfiguration.ReceiveBufferSize;
            socket.SendBufferSize = (int)CurrentConfiguration.SendBufferSize;
            socket.NoDelay = CurrentConfiguration.NoDelay;
        }

        /// <summary>
        /// Checks run in this order: WinPE grants everything, then an ephemeral account bound to
        /// the volume's agent, then administrators group membership. An ephemeral account bound to
        /// a different agent is not denied here; it falls through to the group checks.
        /// </summary>
        public bool CanUserMountVolume (IPrincipal authenticatedUser, IVolumeImage volumeImage)
        {
            if (_isRunningOnWinPE)
                return true;

            // The match compares "Domain\UserName" with the identity name, ignoring case;
            // SingleOrDefault throws InvalidOperationException if two listed accounts share that
            // name.
            var ephemeralAccount = _ephemeralAccounts.SingleOrDefault(a =>
                string.Compare($@"{a.Domain}\{a.UserName}", authenticatedUser.Identity.Name, StringComparison.OrdinalIgnoreCase) == 0);
            if (ephemeralAccount != null)
            {
                if (ephemeralAccount.AssociatedAgentId == volumeImage.AgentId)
                {
                    _logger.Debug("User '{0}' is an ephemeral user created for use by agent '{1}', so permission to mount '{2}' is granted",
                        authenticatedUser.Identity.Name, ephemeralAccount.AssociatedAgentId, volumeImage.DisplayName);

                    return true;
                }
            }

            // The cast requires a WindowsIdentity; any other identity type throws
            // InvalidCastException.
            var identity = (WindowsIdentity)authenticatedUser.Identity;
            var translatedGroups = from groupIdentity in identity.Groups
                where groupIdentity.IsValidTargetType(typeof (NTAccount))
                select groupIdentity.Translate(typeof (NTAccount)) as NTAccount;

            var translatedSids = from groupIdentity in identity.Groups
                where groupIdentity.IsValidTargetType(typeof (SecurityIdentifier))
                select groupIdentity.Translate(typeof (SecurityIdentifier)).ToString();

            // AdministratorsGroupName is accepted either as an account name or as a SID string, so
            // both translations of the user's groups are compared with it, ignoring case.
            if (translatedGroups.Any(x => string.Equals(x.Value, CurrentConfiguration.AdministratorsGroupName,
                    StringComparison.OrdinalIgnoreCase))
                || translatedSids.Any(x => string.Equals(x, CurrentConfiguration.AdministratorsGroupName,
                    StringComparison.OrdinalIgnoreCase)) 
                || PrincipalChecker.IsAdministrator(authenticatedUser))
            {
                _logger.Debug("User '{0}' belongs to administrators group '{1}', so permission to mount '{2}' is granted",
                    authenticatedUser.Identity.Name, CurrentConfiguration.AdministratorsGroupName, volumeImage.DisplayName);

                return true;
            }

            _logger.Debug("User '{0}' is not an administrator nor a valid ephemeral account, so permission to mount '{1}' is denied", 
                authenticatedUser.Identity.Name, volumeImage.DisplayName);

            return false;
        }

        public void EphemeralAccountDisposed (IReplayEngineEphemeralAccount ephemeralAccount)
        {
            // Called back by a disposing ReplayEngineEphemeralAccount; the account stops being
            // recognized by CanUserMountVolume.
            _ephemeralAccounts.Remove(ephemeralAccount);
        }

        public override void RestoreConfiguration (IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // A backup without this section falls back to a default configuration, and the
            // backed-up IP is replaced with this machine's default IPv4 address.
            var backupedConfiguration = servicesConfigurationBackupContainer.ReadConfiguration<ReplayEngineConfiguration>() ?? new ReplayEngineConfiguration();
            var commonMetadata = new CoreMetadata();

            _commonMetadataService.GetCommonMetadata(commonMetadata);

            backupedConfiguration.IpAddress = GetDefaultIPv4Address(commonMetadata).ToString();

            WriteConfiguration(backupedConfiguration);
            // The restored settings are written first, then the service is re-initialized so they
            // are read back through the normal configuration path.
            Initialize();
        }

        protected override void Dispose (bool disposing)
        {
            // Each resource is nulled after disposal, so a second Dispose call skips it.
            if (_socketServer != null)
            {
                _socketServer.Dispose();
                _socketServer = null;
            }

            if (_ephemeralAccounts != null)
            {
                _ephemeralAccounts.Dispose();
                _ephemeralAccounts = null;
            }

            base.Dispose(disposing);
        }

        protected override void ApplyConfiguration (ReplayEngineConfiguration oldConfiguration, ReplayEngineConfiguration newConfiguration)
        {
            // The listener is rebound only when it has no endpoint yet or the port changed, and it
            // always listens on all interfaces; the configured IP is only cached, not bound.
            if (_socketServer.Endpoint == null || _socketServer.Endpoint.Port != newConfiguration.Port)
                _socketServer.ChangeListeningEndPoint(new IPEndPoint(IPAddress.Any, (int) newConfiguration.Port));
            // IPAddress.Parse throws FormatException if the stored address text is not a valid
            // address.
            _address = IPAddress.Parse(newConfiguration.IpAddress);
        }

        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "Not needed")]
        protected override void CheckConfigurationIsValid (ReplayEngineConfiguration config)
        {
            base.CheckConfigurationIsValid(config);

            // ParamName is set so OnInvalidConfigurationWrite can tell a bad group name apart from
            // other failures.
            if (!_isRunningOnWinPE && !IsAdministratorsGroupNameValid(config.AdministratorsGroupName))
            {
                throw new InvalidConfigurationException(
                    SafeFormatter.Format(ReplayEngineLocalization.Culture, ReplayEngineLocalization.InvalidAdminGroup),
                    AdministratorsGroupNameParameter);
            }

            var commonMetadata = new CoreMetadata();
            _commonMetadataService.GetCommonMetadata(commonMetadata);

            // The IP must be one of this machine's addresses and PreferablePort must be free. Port
            // must also equal PreferablePort, so any auto-assigned port that differs from the
            // preferred one makes the configuration invalid again.
            if (!IsIpAddressValid(commonMetadata, config.IpAddress) || !IsPortValid(config.PreferablePort) ||
                config.Port != config.PreferablePort)
            {
                throw new InvalidConfigurationException();
            }
            
        }

        protected override void OnInvalidConfigurationRead (ReplayEngineConfiguration config, InvalidConfigurationException exception)
        {
            base.OnInvalidConfigurationRead(config, exception);

            // A stored configuration that fails validation is repaired and written back rather
            // than rejected.
            AdjustConfigurationInternal(config);

            WriteConfiguration(config);
        }

        protected override void OnInvalidConfigurationWrite (ReplayEngineConfiguration config, InvalidConfigurationException exception)
        {
            base.OnInvalidConfigurationWrite(config, exception);

            // A bad administrators group name cannot be repaired automatically, so it is rethrown
            // with a localized message; other failures are adjusted in place.
            if (!string.IsNullOrEmpty(exception.ParamName) && (exception.ParamName == AdministratorsGroupNameParameter))
            {
                throw new InvalidConfigurationException(
                    SafeFormatter.Format(ReplayEngineLocalization.Culture, ReplayEngineLocalization.InvalidAdminGroup));
            }

            AdjustConfigurationInternal(config);
        }

        private void AdjustConfigurationInternal(ReplayEngineConfiguration configuration)
        {
            configuration.Port = ResolveValidPort(
                configuration.PreferablePort,
                configuration.Port,
                configuration.AllowAutomaticallyAssignPort);

            var newIpAddress = configuration.IpAddress;
            configuration.IpAddress = ResolveValidIpAddress(configuration.IpAddress);

            // The flag is set only when resolution replaced the address, and it is never cleared
            // here.
            if (newIpAddress != configuration.IpAddress)
                configuration.IsIPAddressAutomaticallyDetermined = true;
        }

        /// <summary>
        /// Example with preferable port 9000: if 9000 is free, 9000 is returned. If it is taken and
        /// auto-assign is off, the method throws. If the port in use, 9001, is still valid, 9001 is
        /// kept with a "remain" warning. Otherwise the next port the helper finds from 9000 is used
        /// with an "adjusted" warning.
        /// </summary>
        private uint ResolveValidPort (uint preferablePort, uint portInUse, bool autoAssignAllowed)
        {
            uint port = preferablePort;

            if (!IsPortValid(preferablePort))
            {
                if (!autoAssignAllowed)
                {
                    throw new InvalidOperationException(
                        SafeFormatter.Format(ReplayEngineLocalization.Culture, ReplayEngineLocalization.TheTcpPortIsAlreadyInUse, preferablePort));
                }

                port = IsPortValid(portInUse)
                    ? portInUse
                    : NetworkHelper.GetNextAvailablePortStatic(preferablePort);
            }

            if (port != preferablePort)
            {
                if (port != portInUse)
                {
                    _logger.Warn("Preferable port #{0} is already in use by another application. " +
                                 "Will use automatically adjusted port #{1} instead.", preferablePort, port);
                }
                else
                {
                    _logger.Warn("Preferable port #{0} is already in use by another application. " +
                                 "Will remain on port #{1}.", preferablePort, port);
                }
            }

            return port;
        }

        private string ResolveValidIpAddress (string newIpAddress)
        {
            string resolvedIpAddress = newIpAddress;

            var commonMetadata = new CoreMetadata();
            _commonMetadataService.GetCommonMetadata(commonMetadata);

            // A null address or one absent from the machine's address list falls back to the
            // machine's default IPv4 address.
            if (newIpAddress != null && IsIpAddressValid(commonMetadata, newIpAddress))
            {
                _logger.Debug("Using user-configured Replay Engine IP address '{0}'", resolvedIpAddress);
            }
            else
            {
               // IP is not defined or not valid
               resolvedIpAddress = GetDefaultIPv4Address(commonMetadata).ToString();

                _logger.Debug("Using machine's default IPv4 address as Replay Engine IP address: {0}", resolvedIpAddress);
            }

            return resolvedIpAddress;
        }

        private static bool IsIpAddressValid (ICommonMetadata metadata, string address)
        {
            // This is an exact ordinal string comparison, so an address written in a different
            // textual form than the metadata's does not match.
            return metadata.IPAddresses.Any(x => x.Address == address);
        }

        private bool IsPortValid (uint port)
        {
            // The port the listener already holds counts as valid without probing, because probing
            // would find it occupied by this service.
            if ((_socketServer.Endpoint == null) || (_socketServer.Endpoint.Port != port))
            {
                uint resultingPort = NetworkHelper.GetNextAvailablePortStatic(port);
                // Otherwise a port is valid only when the helper's next available port, searching
                // from it, is the port itself.
                return port == resultingPort;
            }

            return true;
        }

        private bool IsAdministratorsGroupNameValid(string administratorsGroupName)
        {
            string container = null;
            Match match = Regex.Match(administratorsGroupName, RegexContainerGroupTemplate);
            if (match.Groups.Count == 3)
            {
                container = match.Groups[1].Value;
            }

            // With no container, the machine name, or a name in _localMachineContainers, the group
            // is looked up in the local machine context; any other container is treated as a
            // domain name.
            if (container == null || string.Compare(container, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0 ||
                _localMachineContainers.Any(x => string.Compare(container, x, StringComparison.OrdinalIgnoreCase) == 0))
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(context, administratorsGroupName);
                    return (group != null);
                }
            }

            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, container, null))
                {
                    GroupPrincipal group = GroupPrincipal.FindByIdentity(context, administratorsGroupName);
                    return (group != null);
                }
            }
            catch (PrincipalServerDownException e)
            {
                _logger.ErrorException(e, string.Format(CultureInfo.InvariantCulture, "Unable find group {0}", administratorsGroupName));
                return false;
            }
        }

        private static IPAddress GetDefaultIPv4Address (CoreMetadata metadata)
        {
            // The metadata service picks the address and its text is parsed here; Parse throws
            // FormatException if that text is not a valid address.
            return IPAddress.Parse(CommonMetadataService.GetDefaultIPv4Address(metadata).Address);
        }
    }
}
