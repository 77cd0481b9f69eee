using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Service;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P6
{
    public class TapeRestoreJobTests
    {
        [Fact]
        public void StartedCoreRunsARestoreFromTapeAndFailsItForASessionWithNoSegmentsOnTape()
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "p6-tape-" + Guid.NewGuid().ToString("N"));
            var configuration = Program.ReadConfiguration(new[] { "--base-address", "http://localhost:" + GetFreePort() + "/ralridor", "--data-folder", dataFolder });
            try
            {
                using (var core = CoreHost.Create(configuration))
                {
                    core.Start();

                    var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(new TapeRestoreJobRequest { BackupSessionId = "session-1", CoreId = Guid.NewGuid() });
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    while (!job.IsDone && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(100);
                    }

                    Assert.Equal(JobStatus.Failed, job.Status);
                    var error = job.FailureReasonException;
                    while (error.InnerException != null)
                    {
                        error = error.InnerException;
                    }

                    Assert.Equal("No segments found for backup with session id: session-1", error.Message);
                }
            }
            finally
            {
                Directory.Delete(dataFolder, true);
            }
        }

        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
