/*
 * Checks that asking the diagnostics service to collect server logs pushes a collect-logs job
 * request whose LogsPath ends in the fixed folder name "OMSA_logs". The fake job service only
 * captures the request handed to PushJobToStart. The configuration is rooted in a per-instance
 * temp folder, which Dispose removes.
 */
using System;
using System.IO;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Implementation.Diagnostics;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class CoreDiagnosticsServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-diag-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void CollectingServerLogsQueuesAJobThatWritesWhereTheDownloadReads()
        {
            BackgroundJobRequest pushed = null;
            // The fake stores the first argument and returns null. The test never uses the
            // returned job, so a null result is enough.
            var jobs = new Fake<IBackgroundJobService>().On("PushJobToStart", a => { pushed = (BackgroundJobRequest)a[0]; return null; });
            using (var service = new CoreDiagnosticsService(jobs.Object, new ConfigurationService(_folder)))
            {
                service.StartCollectServerLogsJob();
            }

            var request = Assert.IsType<CollectServerLogsJobRequest>(pushed);
            Assert.EndsWith("OMSA_logs", request.LogsPath);
        }
    }
}
