/*
 * Checks ReplayEngineService against real sockets. The service is built over a configuration
 * service in a temporary folder, real accounts, socket server and metadata services, and a fake
 * connection handler factory. Each test first writes a ReplayEngineConfiguration naming a free
 * port, then initializes the service and inspects where it listens and how it treats its settings.
 * One test holds the preferred port open itself so the service must pick another. Another checks
 * that a configuration naming a missing administrators group is refused and not stored.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Contracts.Sockets;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Implementation.Metadata;
using Replay.Core.Implementation.ReplayEngine;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The Replay Engine's endpoint: it listens where its configuration says, on the machine's address, and keeps the
    /// group whose members may mount everything only when the group exists.
    /// </summary>
    public class ReplayEngineServiceTests
    {
        /// <summary>
        /// Each test instance gets a new configuration folder, so settings written by one test are
        /// never read by another.
        /// </summary>
        private readonly ConfigurationService _configuration =
            new ConfigurationService(Path.Combine(Path.GetTempPath(), "p3-replay-engine-" + Guid.NewGuid().ToString("N")));

        private ReplayEngineService CreateService()
        {
            return new ReplayEngineService(_configuration, new EphemeralAccountsService(), new ReplayEngineSocketServer(),
                new Fake<ISocketConnectionHandlerFactory>().Object, new CoreCommonMetadataService());
        }

        private static uint FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read back and then
            // released for the service to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (uint)port;
        }

        [Fact]
        public void TheEngineListensOnItsPortAtTheMachinesAddress()
        {
            var port = FreePort();
            // Port and preferred port are the same value, so a free port should be used as it is.
            _configuration.WriteSingleSetting(ReplayEngineService.ServiceConfigurationName,
                new ReplayEngineConfiguration { Port = port, PreferablePort = port });
            using (var service = CreateService())
            {
                service.Initialize();

                Assert.Equal(port, service.PortNumber);
                Assert.NotNull(IPAddress.Parse(service.CurrentConfigurationIpAddress));
                // IpAddress holds the same address as a number: its bytes, in the machine's byte
                // order, match the parsed text address.
                Assert.Equal(IPAddress.Parse(service.CurrentConfigurationIpAddress).GetAddressBytes(), BitConverter.GetBytes(service.IpAddress));
                using (var client = new TcpClient())
                {
                    // A successful connection over loopback shows the service accepts connections
                    // on that port.
                    client.Connect(IPAddress.Loopback, (int)port);
                    Assert.True(client.Connected);
                }

                // The connection list is empty after the client has disconnected.
                Assert.Empty(service.GetCurrentConnections());
            }
        }

        [Fact]
        public void AnAdministratorsGroupThatDoesNotExistIsRefused()
        {
            var port = FreePort();
            _configuration.WriteSingleSetting(ReplayEngineService.ServiceConfigurationName,
                new ReplayEngineConfiguration { Port = port, PreferablePort = port });
            using (var service = CreateService())
            {
                service.Initialize();
                var configuration = service.ReadConfiguration();
                // A group in the BUILTIN domain that does not exist on the machine.
                configuration.AdministratorsGroupName = @"BUILTIN\NoSuchGroup";

                Assert.Throws<InvalidConfigurationException>(() => service.WriteConfiguration(configuration));
                // The refused write leaves the stored group name at its default.
                Assert.Equal(ReplayEngineConfiguration.DefaultAdministratorsGroupName, service.ReadConfiguration().AdministratorsGroupName);
            }
        }

        [Fact]
        public void APreferredPortInUseIsLeftForTheNextFreeOne()
        {
            var port = FreePort();
            // Holding the port on every address makes it unavailable to the service.
            var holder = new TcpListener(IPAddress.Any, (int)port);
            holder.Start();
            try
            {
                _configuration.WriteSingleSetting(ReplayEngineService.ServiceConfigurationName,
                    new ReplayEngineConfiguration { Port = port, PreferablePort = port });
                using (var service = CreateService())
                {
                    service.Initialize();

                    // The preferred port stays in the settings even though the service listens
                    // elsewhere, and a client can reach it on the port it chose.
                    Assert.Equal(port, service.PreferablePort);
                    Assert.NotEqual(port, service.PortNumber);
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, (int)service.PortNumber);
                        Assert.True(client.Connected);
                    }
                }
            }
            finally
            {
                // The port is released even if an assertion fails.
                holder.Stop();
            }
        }
    }
}
