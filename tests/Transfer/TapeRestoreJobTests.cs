/*
 * Pushes a tape restore for a session that has nothing on tape to the started core's background
 * job service, and checks that it fails with the no-segments message.
 */
using System;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class TapeRestoreJobTests
    {
        [Fact]
        public void StartedCoreRunsARestoreFromTapeAndFailsItForASessionWithNoSegmentsOnTape()
        {
            StartedCore.Run(() =>
            {
                var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(new TapeRestoreJobRequest { BackupSessionId = "session-1", CoreId = Guid.NewGuid() });
                // Polls every 100 ms for at most 30 seconds; a job still running at the deadline
                // fails the status assertion rather than hanging the test.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!job.IsDone && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                Assert.Equal(JobStatus.Failed, job.Status);
                var error = job.FailureReasonException;
                // Unwraps to the innermost exception, where the message naming session-1 is
                // expected.
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                Assert.Equal("No segments found for backup with session id: session-1", error.Message);
            });
        }
    }
}
