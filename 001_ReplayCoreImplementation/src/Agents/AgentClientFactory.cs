/*
 * Builds agent clients for the core. Plain agent hosts get a generated HTTP client that is
 * configured from core settings and carries a client certificate. ESX and Hyper-V descriptors get
 * specialized clients, wired with the vSphere, Hyper-V, metadata caching and provider services
 * that the constructor receives. Every generated client comes from GetGeneratedClient, which reads
 * the core settings on each call and attaches one certificate. The overloads that take credentials
 * or a host string lead into Create(Uri, AgentCredentials), while the descriptor overloads switch
 * on AgentType. Each returned client gets the services container's shutdown cancellation token.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Security.Cryptography.X509Certificates;

    using Replay.Common.Contracts.Virtualization.VddkApi;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.HyperV;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Settings;
    using Replay.Core.Contracts.VSphere;
    using Replay.Core.Contracts.VSphere.MetadataCaching;
    using Replay.Core.Implementation.ApplicationSupport;
    using Replay.Core.Implementation.HyperV.Agents;
    using Replay.Core.Implementation.HyperV.MetadataCaching;
    using Replay.Core.Implementation.VSphere;
    using Replay.Core.Implementation.VSphere.DiskVolumes;
    using Replay.Localization.Base.Contracts;
    using Replay.ServiceHost.Contracts.Certificates;
    using Replay.ServiceHost.Contracts.Services;

    using GeneratedAgentClient = Replay.Agent.Client.IAgentClient;
    using GeneratedAgentClientFactory = Replay.Agent.Client.IAgentClientFactory;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Many dependencies")]
    public class AgentClientFactory : IAgentClientFactory
    {
        /// <summary>
        /// Source of raw generated clients, which GetGeneratedClient then configures; most other
        /// fields are only handed on to the ESX and Hyper-V client constructors.
        /// </summary>
        private readonly GeneratedAgentClientFactory _generatedAgentClientFactory;
        private readonly ICertificateService _certificateService;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly IVSphereService _vsphereService;
        private readonly IHyperVService _hyperVService;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IEsxVirtualDiskReaderWriterFactory _virtualDiskReaderWriterFactory;
        private readonly IVSphereMetadataCachingService _vsphereMetadataCachingService;
        private readonly IHyperVMetadataCachingService _hyperVMetadataCachingService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICompatibleOperatingSystemsProvider _compatibleOperatingSystemsProvider;
        private readonly IEventGenerator _eventGenerator;
        private readonly IVddkApiFactory _vddkApiFactory;
        private readonly IRemoteVolumeMetadataService _remoteVolumeMetadataService;
        private readonly IServicesContainer _servicesContainer;

        /// <summary>
        /// Parameter order differs from field order: the Hyper-V caching service comes after the
        /// event generator. Callers that bind by position must follow this signature. No argument
        /// is checked here, so a missing service only shows up when a branch that uses it runs.
        /// </summary>
        public AgentClientFactory(
            GeneratedAgentClientFactory generatedAgentClientFactory,
            ICertificateService certificateService,
            ICoreSettingsService coreSettingsService,
            IVSphereService vsphereService,
            IHyperVService hyperVService,
            IMetadataCacheService metadataCacheService,
            IRecoveryPointsProvider recoveryPointsProvider,
            IEsxVirtualDiskReaderWriterFactory virtualDiskReaderWriterFactory,
            IVSphereMetadataCachingService vsphereMetadataCachingService,
            IAgentsProvider agentsProvider,
            ICompatibleOperatingSystemsProvider compatibleOperatingSystemsProvider,
            IEventGenerator eventGenerator,
            IHyperVMetadataCachingService hyperVMetadataCachingService,
            IVddkApiFactory vddkApiFactory,
            IRemoteVolumeMetadataService remoteVolumeMetadataService,
            IServicesContainer servicesContainer)
        {
            _generatedAgentClientFactory = generatedAgentClientFactory;
            _certificateService = certificateService;
            _coreSettingsService = coreSettingsService;
            _vsphereService = vsphereService;
            _hyperVService = hyperVService;
            _metadataCacheService = metadataCacheService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _virtualDiskReaderWriterFactory = virtualDiskReaderWriterFactory;
            _vsphereMetadataCachingService = vsphereMetadataCachingService;
            _hyperVMetadataCachingService = hyperVMetadataCachingService;
            _agentsProvider = agentsProvider;
            _compatibleOperatingSystemsProvider = compatibleOperatingSystemsProvider;
            _vddkApiFactory = vddkApiFactory;
            _eventGenerator = eventGenerator;
            _remoteVolumeMetadataService = remoteVolumeMetadataService;
            _servicesContainer = servicesContainer;
        }

        /// <summary>
        /// The client carries no credentials, and its generated client gets the default client
        /// certificate from the certificate service.
        /// </summary>
        public IAgentClient Create(Uri uri)
        {
            return new AgentClient(null, GetGeneratedClient(uri), this._servicesContainer.ShutdownCancellationToken);
        }

        /// <summary>
        /// The credentials go to the AgentClient wrapper; the certificate is still the certificate
        /// service's default.
        /// </summary>
        public IAgentClient Create(Uri uri, AgentCredentials credentials)
        {
            GeneratedAgentClient generatedClient = GetGeneratedClient(uri);
            return new AgentClient(credentials, generatedClient, this._servicesContainer.ShutdownCancellationToken);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No need to dispose")]
        public IAgentClient Create(AgentDescriptor agentDescriptor, X509Certificate2 certificate)
        {
            // The ESX branches never use the certificate argument because they build no generated
            // client. Hyper-V and all other types use the given certificate, or the certificate
            // service's client certificate when it is null.
            switch (agentDescriptor.AgentType)
            {
                case AgentType.EsxServer:
                    // The client is given a clone of the descriptor, not the caller's instance.
                    return new EsxServerAgentClient(
                        agentDescriptor.Clone(), 
                        _vsphereService, 
                        _metadataCacheService, 
                        _recoveryPointsProvider,
                        _agentsProvider, 
                        this._servicesContainer.ShutdownCancellationToken);
                case AgentType.EsxVm:
                    // This one clone is shared by the virtual machine client and by the agent
                    // client that wraps it.
                    AgentDescriptor descriptor = agentDescriptor.Clone();
                    EsxVirtualMachineClient virtualMachineClient = new EsxVirtualMachineClient(
                        descriptor,
                        _agentsProvider,
                        _vsphereService,
                        _virtualDiskReaderWriterFactory,
                        _vsphereMetadataCachingService,
                        _metadataCacheService,
                        _eventGenerator,
                        _vddkApiFactory);

                    return new EsxVirtualMachineAgentClient(
                        descriptor,
                        _metadataCacheService,
                        _recoveryPointsProvider,
                        virtualMachineClient,
                        _vsphereService,
                        _agentsProvider,
                        _compatibleOperatingSystemsProvider,
                        _remoteVolumeMetadataService,
                        _vsphereMetadataCachingService,
                        this._servicesContainer.ShutdownCancellationToken);
                case AgentType.HyperVServer:
                    // In this overload the Hyper-V server client gets null credentials, unlike
                    // Create(AgentDescriptor), which passes the descriptor's credentials.
                    return new HyperVServerAgentClient(null, GetGeneratedClient(agentDescriptor.HostUri, certificate ?? _certificateService.GetClientCertificate()),
                        _agentsProvider,
                        _servicesContainer.ShutdownCancellationToken);
                case AgentType.HyperVVm:
                    var hypervDescriptor = agentDescriptor.Clone();
                    // Credentials are cleared on the clone, so this Hyper-V VM client relies on
                    // the certificate alone. The caller's descriptor keeps its credentials.
                    hypervDescriptor.Credentials = null;
                    return new HyperVVirtualMachineAgentClient(hypervDescriptor, GetGeneratedClient(agentDescriptor.HostUri, certificate ?? _certificateService.GetClientCertificate()),
                        _hyperVMetadataCachingService,
                        _agentsProvider,
                        _compatibleOperatingSystemsProvider,
                        _remoteVolumeMetadataService,
                        _servicesContainer.ShutdownCancellationToken,
                        _hyperVService);
                default:
                    // Server, cluster node, failover and any other type get a plain client without
                    // credentials.
                    return new AgentClient(null, GetGeneratedClient(agentDescriptor.HostUri, certificate ?? _certificateService.GetClientCertificate()), this._servicesContainer.ShutdownCancellationToken);
            }
        }

        public IAgentClient Create(string ip, uint port, string basicPassword, string uriScheme)
        {
            // The user name is the fixed literal "username"; only the password comes from the
            // caller.
            var credentials = new AgentCredentials
            {
                UserName = "username",
                PasswordDecrypted = basicPassword
            };

            return Create(GetAgentUri(ip, port, uriScheme), credentials);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "No need to dispose")]
        public IAgentClient Create(AgentDescriptor agentDescriptor)
        {
            // Unlike the certificate overload, every generated client here gets the default client
            // certificate.
            switch (agentDescriptor.AgentType)
            {
                case AgentType.EsxServer:
                    return new EsxServerAgentClient(
                        agentDescriptor.Clone(), 
                        _vsphereService, 
                        _metadataCacheService, 
                        _recoveryPointsProvider,
                        _agentsProvider, 
                        this._servicesContainer.ShutdownCancellationToken);
                case AgentType.EsxVm:
                    AgentDescriptor descriptor = agentDescriptor.Clone();
                    EsxVirtualMachineClient virtualMachineClient = new EsxVirtualMachineClient(
                        descriptor,
                        _agentsProvider,
                        _vsphereService,
                        _virtualDiskReaderWriterFactory,
                        _vsphereMetadataCachingService,
                        _metadataCacheService,
                        _eventGenerator,
                        _vddkApiFactory);

                    return new EsxVirtualMachineAgentClient(
                        descriptor,
                        _metadataCacheService,
                        _recoveryPointsProvider,
                        virtualMachineClient,
                        _vsphereService,
                        _agentsProvider,
                        _compatibleOperatingSystemsProvider,
                        _remoteVolumeMetadataService,
                        _vsphereMetadataCachingService,
                        this._servicesContainer.ShutdownCancellationToken);
                case AgentType.HyperVServer:
                    // The Hyper-V server client receives the descriptor's credentials.
                    return new HyperVServerAgentClient(agentDescriptor.Credentials, GetGeneratedClient(agentDescriptor.HostUri), 
                          _agentsProvider,
                          _servicesContainer.ShutdownCancellationToken);
                case AgentType.HyperVVm:
                    // The original descriptor, not a clone, is passed, and its credentials are
                    // left in place.
                    return new HyperVVirtualMachineAgentClient(agentDescriptor, GetGeneratedClient(agentDescriptor.HostUri),
                        _hyperVMetadataCachingService,
                        _agentsProvider,
                        _compatibleOperatingSystemsProvider,
                        _remoteVolumeMetadataService,
                        _servicesContainer.ShutdownCancellationToken,
                        _hyperVService);
                default:
                    // Generic agents go through Create(Uri, AgentCredentials), so they keep the
                    // descriptor's credentials and get the default certificate.
                    return Create(agentDescriptor.HostUri, agentDescriptor.Credentials);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "2#", Justification = "This is not URI, but scheme")]
        public static Uri GetAgentUri(string hostName, uint port, string uriScheme)
        {
            // The path segment is formatted with the invariant culture. The uint port is cast to
            // int before UriBuilder sees it, and a port above 65535 makes UriBuilder throw
            // ArgumentOutOfRangeException here, outside the try block.
            UriBuilder builder = new UriBuilder(uriScheme, hostName, (int)port, String.Format(CultureInfo.InvariantCulture, "{0}/api/agent/", "apprecovery"));

            // The Uri property parses the parts only at this point, so a malformed host name fails
            // here. That UriFormatException becomes an ArgumentException with the localized
            // invalid-host message, and the original exception is not attached.
            try
            {
                return builder.Uri;
            }
            catch (UriFormatException)
            {
                throw new ArgumentException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.InvalidHostNameFormatFound));
            }
        }

        /// <summary>
        /// Used by the overloads that take no certificate; it falls back to the certificate
        /// service's client certificate.
        /// </summary>
        private GeneratedAgentClient GetGeneratedClient(Uri uri)
        {
            return GetGeneratedClient(uri, _certificateService.GetClientCertificate());
        }

        private GeneratedAgentClient GetGeneratedClient(Uri uri, X509Certificate2 certificate)
        {
            GeneratedAgentClient generatedClient = _generatedAgentClientFactory.Create(uri);
            // Settings are read on every call, so a settings change affects clients created
            // afterwards but not ones already built.
            CoreSettings coreSettings = _coreSettingsService.ReadConfiguration();
            // Request timestamping follows the EnableHttpTracking setting, and the timeouts come
            // from ClientTimeoutSettings.
            generatedClient.IncludeTimestampIntoRequest = coreSettings.EnableHttpTracking;
            generatedClient.TimeoutSettings = coreSettings.ClientTimeoutSettings;
            generatedClient.ClientCertificates.Add(certificate);
            return generatedClient;
        }
    }
}
