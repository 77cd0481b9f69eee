/*
 * Builds the single process-wide virtual appliance object for the hypervisor the appliance runs
 * on. GetInstance reads the virtual machine type from cached core summary metadata, maps it to a
 * hypervisor type, and constructs either a Hyper-V or an ESX appliance from the dependencies
 * injected into this provider. The result goes in a static field, so every provider instance
 * shares it and later calls return it without consulting the metadata again. Creation uses
 * double-checked locking on a static lock, so concurrent first calls build only one appliance.
 */
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Implementation.Appliance.Virtual.HyperV;
using Replay.Core.Implementation.Appliance.Virtual.Vmware;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public class VirtualApplianceInstanceProvider : IVirtualApplianceInstanceProvider
    {
        private readonly IMetadataCacheService _metadataCacheService;
        /// <summary>
        /// Because this field is static, the first provider instance to call GetInstance decides
        /// which dependencies the shared appliance holds; dependencies passed to later providers
        /// are not used for it.
        /// </summary>
        private static IVirtualAppliance _instance;
        private readonly IHypervisorAccountInformationProvider _hypervisorAccountInformationProvider;
        private readonly IVimServiceFactory _vimServiceFactory;
        private readonly IEsxConnectionFactory _esxConnectionFactory;
        private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;
        private readonly IRemoteHyperVAgentFactory _remoteHyperVAgentFactory;
        private readonly IMsftStorageMetadataService _msftStorageMetadataService;
        private readonly IVirtualApplianceIdentifierProviderFactory _virtualApplianceIdentifierProviderFactory;
        private readonly IEsxConnectionConfigurationService _esxConnectionConfigurationService;
        private readonly CancellationToken _shutdownCancellationToken;
        /// <summary>
        /// The lock is static to match _instance; a per-instance lock would not stop two providers
        /// from racing to create it.
        /// </summary>
        private static readonly object _lock = new object();

        public VirtualApplianceInstanceProvider(
            IMetadataCacheService metadataCacheService,
            IHypervisorAccountInformationProvider hypervisorAccountInformationProvider,
            IVimServiceFactory vimServiceFactory,
            IEsxConnectionFactory esxConnectionFactory,
            IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory,
            IRemoteHyperVAgentFactory remoteHyperVAgentFactory,
            IMsftStorageMetadataService msftStorageMetadataService,
            IVirtualApplianceIdentifierProviderFactory virtualApplianceIdentifierProviderFactory,
            IServicesContainer servicesContainer,
            IEsxConnectionConfigurationService esxConnectionConfigurationService)
        {
            _metadataCacheService = metadataCacheService;
            _hypervisorAccountInformationProvider = hypervisorAccountInformationProvider;
            _vimServiceFactory = vimServiceFactory;
            _esxConnectionFactory = esxConnectionFactory;
            _hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
            _remoteHyperVAgentFactory = remoteHyperVAgentFactory;
            _msftStorageMetadataService = msftStorageMetadataService;
            _virtualApplianceIdentifierProviderFactory = virtualApplianceIdentifierProviderFactory;
            // Only the shutdown token is taken from the services container; the container itself
            // is not kept.
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
            _esxConnectionConfigurationService = esxConnectionConfigurationService;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's ok")]
        public IVirtualAppliance GetInstance()
        {
            // This unlocked check skips the lock once the appliance exists.
            if (_instance == null)
            {
                lock (_lock)
                {
                    // Rechecked under the lock because another thread may have created the
                    // appliance between the first check and acquiring the lock.
                    if (_instance == null)
                    {
                        switch (ApplianceHypervisorType)
                        {
                            case HypervisorType.HyperV:
                                {
                                    // The Hyper-V appliance also gets the metadata cache and the
                                    // remote Hyper-V agent factory, but not the vSphere or ESX
                                    // connection services.
                                    _instance = new HyperVVirtualAppliance(
                                        _hyperVWmiVirtualMachineFactory,
                                        _metadataCacheService,
                                        _hypervisorAccountInformationProvider,
                                        _virtualApplianceIdentifierProviderFactory,
                                        _remoteHyperVAgentFactory, 
                                        _msftStorageMetadataService,
                                        _shutdownCancellationToken);
                                    break;
                                }
                            case HypervisorType.Esx:
                                {
                                    // The ESX appliance gets the vSphere service, the ESX
                                    // connection and the connection configuration services instead
                                    // of the Hyper-V WMI and agent factories.
                                    _instance = new EsxVirtualAppliance(
                                        _hypervisorAccountInformationProvider,
                                        _virtualApplianceIdentifierProviderFactory,
                                        _vimServiceFactory,
                                        _esxConnectionFactory,
                                        _msftStorageMetadataService,
                                        _shutdownCancellationToken, 
                                        _esxConnectionConfigurationService);
                                    break;
                                }
                            default:
                                {
                                    // No instance is stored when this throws, so a later call
                                    // tries again.
                                    throw new NotSupportedVirtualApplianceConfigurationException();
                                }
                        }
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// The metadata is queried each time this property is read, which in GetInstance happens
        /// only while the instance is still null.
        /// </summary>
        private HypervisorType ApplianceHypervisorType {
            get {
                switch (_metadataCacheService.GetCoreSummaryMetadata().VirtualMachineType)
                {
                    case VirtualMachineType.HyperV:
                        {
                            return HypervisorType.HyperV;
                        }
                    case VirtualMachineType.Esx:
                        {
                            return HypervisorType.Esx;
                        }
                }
                // Any other virtual machine type maps to the enum's default value, so whether
                // GetInstance throws for it depends on which HypervisorType member that default
                // is.
                return default(HypervisorType);
            }
        }
    }
}
