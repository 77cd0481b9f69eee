using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Reporting;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P2
{
    /// <summary>
    /// A job the started Core has finished, kept in its job history (the database) and read back from there.
    /// </summary>
    public class JobHistoryTests
    {
        [Fact]
        public void AFinishedJobIsReadBackFromTheJobHistory()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(
                    new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage });
                job.Wait();
                var history = Container.Current.Resolve<IReportsStorageService>();
                StartedCoreWithDatabase.Eventually(() => history.Count() == 1);

                var completed = new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Completed };
                var found = Container.Current.Resolve<IBackgroundJobInfoRetriever>().GetMatchingJobs(completed, 10, 1).Single();
                Assert.Equal(job.Id, found.Id);
                Assert.Equal(JobStatus.Succeded, found.Status);
                Assert.Equal(JobStatus.Succeded, Container.Current.Resolve<IBackgroundJobsProvider>().GetInfoById(job.Id).Status);
                Assert.Equal(1, history.GetCoreCount());
                Assert.Equal(found.StartTime.ToUniversalTime(), history.GetLatestJobStartTime(), TimeSpan.FromMilliseconds(1));
            });
        }
    }
}
