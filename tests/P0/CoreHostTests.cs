using System;
using System.IO;
using System.Net;
using Replay.Core.Service;
using Replay.ServiceHost.Contracts.Hosting;
using Xunit;

namespace Replay.Core.Tests.P0
{
    public class CoreHostTests
    {
        [Fact]
        public void StartedCoreAnswersOnItsBaseAddress()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "core-host-test-" + Guid.NewGuid().ToString("N"));
            var configuration = Program.ReadConfiguration(new[] { "--base-address", "http://localhost:" + StartedCore.GetFreePort() + "/ralridor", "--data-folder", dataFolder });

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
