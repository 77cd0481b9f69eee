using System.Net;
using System.Net.Sockets;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Linux;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Deploying the storage server on a Linux host: a host that does not answer on its SSH port is reported as not
    /// reachable rather than failing the session.
    /// </summary>
    public class O3EDeploySessionLinuxTests
    {
        [Fact]
        public void AHostThatDoesNotAnswerCannotBeConnected()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var session = new O3EDeploySessionLinux(null, null)
            {
                Configuration = new O3EDeployConfigurationLinux { HostName = "127.0.0.1", Port = closedPort, UserName = "user", Password = "secret" }
            };

            Assert.False(session.TryConnect(false));
        }
    }
}
