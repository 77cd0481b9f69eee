using System;
using System.IO;
using System.Linq;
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
            Run(test, null);
        }

        /// <summary>
        /// As <see cref="Run(Action)"/>; then, when <paramref name="afterRestart"/> is given, the Core is started again on
        /// the same data folder for it.
        /// </summary>
        public static void Run(Action test, Action afterRestart)
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "started-core-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (var step in new[] { test, afterRestart }.Where(x => x != null))
                {
                    var configuration = Program.ReadConfiguration(new[] { "--base-address", "http://localhost:" + GetFreePort() + "/ralridor", "--data-folder", dataFolder });
                    using (var core = CoreHost.Create(configuration))
                    {
                        core.Start();
                        step();
                    }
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
