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
        }
    }
}
