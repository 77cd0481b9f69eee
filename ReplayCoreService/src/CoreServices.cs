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
        }
    }
}
