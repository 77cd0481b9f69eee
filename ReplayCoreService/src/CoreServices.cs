using Replay.Common.Ioc;

namespace Replay.Core.Service
{
    /// <summary>
    /// The Core's services and the classes they are given; each part adds its own as they come into the build.
    /// host.AddService registers a service that the host starts; container.RegisterType a class that is only handed on.
    /// </summary>
    public static class CoreServices
    {
        public static void Register(ServiceHost.Implementation.Hosting.ServiceHost host, IContainer container)
        {
            // P1: the agents the Core knows and the agent events, one instance each for all their interfaces.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsStorage));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsServiceEvents));
            // P1: the Core's own settings (display name, clean-stop tracking) and metadata (its id kept in the configuration).
            host.AddService(typeof(Replay.Core.Implementation.Cores.CoreSettingsService));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Metadata.CoreMetadataService));
            // P1: agent helpers handed to the agents services, and the Foglight console links.
            container.RegisterType(typeof(Replay.Core.Contracts.Agents.IAgentDiagnosticsService), typeof(Replay.Core.Implementation.Agents.AgentDiagnosticsService));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentDisplayNameComposer), typeof(Replay.Core.Implementation.Agents.AgentDisplayNameComposer));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNameSelector), typeof(Replay.Core.Implementation.Agents.AgentNameSelector));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNotFoundExceptionFactory), typeof(Replay.Core.Implementation.Agents.AgentNotFoundExceptionFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentsLocksProvider), typeof(Replay.Core.Implementation.Agents.AgentsLocksProvider));
            host.AddService(typeof(Replay.Core.Implementation.Foglight.FoglightService));
            // P1: authenticated clients to remote Cores (replication).
            container.RegisterType(typeof(Replay.Core.Implementation.Cores.ICoreClientFactory), typeof(Replay.Core.Implementation.Cores.CoreClientFactory));
            // P1: the settings of saving the Core state on a schedule.
            host.AddService(typeof(Replay.Core.Implementation.PersistCoreState.PersistCoreStateService));

            // P4: O3E (pooled record buffers, unmanaged packet memory)
            container.RegisterType(typeof(Core.Contracts.Buffers.IBufferService), typeof(Implementation.Buffers.BufferService));
            container.RegisterType(typeof(Common.Containers.Contracts.Memory.IMemoryAllocator), typeof(Common.Containers.Implementation.Memory.MemoryAllocator));

            // P9: vSphere (ESXi/vCenter connections, the virtual disk library)
            container.RegisterType(typeof(Common.Contracts.Virtualization.VddkApi.IVddkApiFactory), typeof(Common.VddkApi.Implementation.VddkApiFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IEsxServerFactory), typeof(Common.Implementation.Virtualization.VSphereApi.EsxServerFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.Vmdk.IVmdkVirtualDiskFactory), typeof(Common.Implementation.Virtualization.Vmdk.VmdkVirtualDiskFactory));
            container.RegisterType(typeof(Contracts.VSphere.IEsxAgentsService), typeof(Implementation.VSphere.EsxAgentsService));
            host.AddService(typeof(Implementation.VSphere.VSphereService));
            // P7: replication and cloud
            container.RegisterType(typeof(Common.Contracts.Settings.IApplicationConfigService), typeof(Common.Implementation.Settings.ApplicationConfigService));
            container.RegisterType(typeof(Common.Contracts.ApplicationId.IApplicationIdService), typeof(Common.Implementation.ApplicationId.ApplicationIdService));
            container.RegisterType(typeof(Contracts.CloudCommunication.ICloudCertificateService), typeof(Implementation.CloudCommunication.CloudCertificateService));
            host.AddService(typeof(Implementation.CloudCommunication.CloudCommunicationConfigurationService));
        }
    }
}
