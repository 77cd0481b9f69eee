/*
 * Answers the status request at the host's base address with the full type names of the started
 * services and of those that failed, read from the host on each request.
 */
using System.Linq;
using System.ServiceModel;

namespace Replay.ServiceHost.Implementation.Hosting
{
    /// <summary>
    /// One shared instance serves all concurrent requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class ServiceHostStatus : IServiceHostStatus
    {
        private readonly ServiceHost _host;

        public ServiceHostStatus(ServiceHost host)
        {
            _host = host;
        }

        public ServiceHostStatusInfo GetStatus()
        {
            return new ServiceHostStatusInfo
            {
                StartedServices = _host.StartedServices.Select(x => x.GetType().FullName).ToArray(),
                FailedServices = _host.ServicesFailedToInitialize.Keys.ToArray()
            };
        }
    }
}
