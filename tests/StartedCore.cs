using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Replay.Core.Service;

namespace Replay.Core.Tests
{
    /// <summary>
    /// The Core as its start makes it, for tests that go through it: started on a free port of this machine, with a data
    /// folder of its own that is removed afterwards.
    /// </summary>
    internal static class StartedCore
    {
        public static void Run(Action test)
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "started-core-" + Guid.NewGuid().ToString("N"));
            var configuration = Program.ReadConfiguration(new[] { "--base-address", "http://localhost:" + GetFreePort() + "/ralridor", "--data-folder", dataFolder });
            try
            {
                using (var core = CoreHost.Create(configuration))
                {
                    core.Start();
                    test();
                }
            }
            finally
            {
                Directory.Delete(dataFolder, true);
            }
        }

        public static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
