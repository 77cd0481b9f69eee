using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// A job of the started Core that has to wait behind another (same kind over its limit, a compatibility rule, the rollup cap).
    /// </summary>
    public class BlockedJobTests
    {
        [Fact]
        public void AJobWaitingBehindAnotherIsBlockedByIt()
        {
            StartedCore.Run(() =>
            {
                var builder = Container.Current.Resolve<IBackgroundJobInstanceBuilder>();
                var running = builder.CreateJob(new CollectDiagnosticInfoJobRequest { DestinationFolder = Path.GetTempPath() });
                var waiting = builder.CreateJob(new CollectDiagnosticInfoJobRequest { DestinationFolder = Path.GetTempPath() });

                waiting.SetBlocked(running, "Waiting: 1 jobs of this type are already running");

                Assert.Equal(JobStatus.Blocked, waiting.Status);
                Assert.Equal(running.Id, waiting.BlockerJobId);
            });
        }
    }
}
