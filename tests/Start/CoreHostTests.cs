using System;
using System.Configuration;
using System.IO;
using System.Net;
using Replay.Core.Service;
using Replay.ServiceHost.Contracts.Hosting;
using Xunit;

namespace Replay.Core.Tests.Start
{
    public class CoreHostTests
    {
        /// <summary>
        /// Started as the README starts it, on the address that its App.config gives, so that nothing the Core opens
        /// itself (the Replay Engine's port among them) may take that address first.
        /// </summary>
        [Fact]
        public void StartedCoreAnswersOnItsBaseAddress()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "core-host-test-" + Guid.NewGuid().ToString("N"));
            var baseAddress = ConfigurationManager.OpenExeConfiguration(typeof(Program).Assembly.Location).AppSettings.Settings["ServiceBaseAddress"].Value;
            var configuration = Program.ReadConfiguration(new[] { "--base-address", baseAddress, "--data-folder", dataFolder });

            try
            {
                using (var core = CoreHost.Create(configuration))
                using (var client = new WebClient())
                {
                    core.Start();

                    var answer = client.DownloadString(core.ServiceBaseUri);

                    Assert.Contains("StartedServices", answer);
                    Assert.Empty(core.ServicesFailedToInitialize);
                }

                Assert.True(File.Exists(Path.Combine(dataFolder, "logs", "Core.log")));
            }
            finally
            {
                Directory.Delete(dataFolder, true);
            }
        }
    }
}
