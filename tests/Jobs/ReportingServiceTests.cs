/*
 * On a started Core with a database, runs one persist-state job to success and one tape restore
 * job that the test expects to fail. It then reads the self job and failure report data for a
 * window from a minute before the jobs to just after both end. Eventually waits until the job
 * report holds two entries before the assertions run.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Contracts.Reporting;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Implementation.Reporting;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The job and failure report data of the started Core, computed from its job history.
    /// </summary>
    public class ReportingServiceTests
    {
        [Fact]
        public void TheJobReportHoldsTheCoresFinishedJobsAndTheFailureReportOnlyTheFailedOne()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var request = new SelfReportRequest { StartTime = DateTime.UtcNow.AddMinutes(-1) };
                var jobs = Container.Current.Resolve<IBackgroundJobService>();
                jobs.PushJobToStart(new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage }).Wait();
                // An invented session with a new core id; the test relies on this job ending as
                // failed.
                var failed = jobs.PushJobToStart(new TapeRestoreJobRequest { BackupSessionId = "session-1", CoreId = Guid.NewGuid() });
                // Polls IsDone every 100 ms, with no time limit.
                while (!failed.IsDone)
                {
                    Thread.Sleep(100);
                }
                // Set only after both jobs are done, so the window covers both of them.
                request.EndTime = DateTime.UtcNow;
                var reporting = Container.Current.Resolve<IReportingService>();
                StartedCoreWithDatabase.Eventually(() => reporting.GetSelfJobReportData(request).Count() == 2);

                // The failed job, pushed second, comes first in the job report data.
                Assert.Equal(failed.Id, reporting.GetSelfJobReportData(request).First().JobId);
                // The failure report holds only the failed job, not the persist-state job that
                // succeeded.
                Assert.Equal(failed.Id, reporting.GetSelfFailureReportData(request).Single().JobId);
                // This Core's own id is among the core ids recorded in the database.
                Assert.Contains(Container.Current.Resolve<IApplicationIdService>().CoreId, reporting.GetDatabaseCoreIds().Keys);
            });
        }
    }
}
