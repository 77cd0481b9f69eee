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
            // P4: O3E (pooled record buffers, unmanaged packet memory)
            container.RegisterType(typeof(Core.Contracts.Buffers.IBufferService), typeof(Implementation.Buffers.BufferService));
            container.RegisterType(typeof(Common.Containers.Contracts.Memory.IMemoryAllocator), typeof(Common.Containers.Implementation.Memory.MemoryAllocator));

            // P9: vSphere (ESXi/vCenter connections, the virtual disk library)
            container.RegisterType(typeof(Common.Contracts.Virtualization.VddkApi.IVddkApiFactory), typeof(Common.VddkApi.Implementation.VddkApiFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IEsxServerFactory), typeof(Common.Implementation.Virtualization.VSphereApi.EsxServerFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.Vmdk.IVmdkVirtualDiskFactory), typeof(Common.Implementation.Virtualization.Vmdk.VmdkVirtualDiskFactory));
            host.AddService(typeof(Implementation.VSphere.VSphereService));
        }
    }
}
