using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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

        /// <summary>
        /// An application setting of this process (null: none), changed among the settings it read from its configuration
        /// file, as Mono reads them once: once System.Web's configuration system has taken over, it hands out one collection of
        /// them; else they are made anew from the configuration read.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            var settings = ConfigurationManager.AppSettings;
            if (ReferenceEquals(settings, ConfigurationManager.AppSettings))
            {
                var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
                readOnly.SetValue(settings, false);
                settings[key] = value;
                readOnly.SetValue(settings, true);
                return;
            }

            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            configuration.AppSettings.Settings.Remove(key);
            if (value != null)
            {
                configuration.AppSettings.Settings.Add(key, value);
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
