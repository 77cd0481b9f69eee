/*
 * Runs against a started Core with a database and finishes one persist-state job through
 * FinishJob. It then reads that job back through the job retriever, the jobs provider and the
 * reports storage, all resolved from Container.Current. The second test first drops completed jobs
 * from memory, so the search can only find the job in the stored history. FinishJob waits until
 * storage holds one record, so every query below runs after the write.
 */
using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Reporting;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Jobs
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
                var job = FinishJob();
                var history = Container.Current.Resolve<IReportsStorageService>();

                var completed = new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Completed };
                // Single() fails on zero or several matches, so exactly one completed job must be
                // in the history.
                var found = Container.Current.Resolve<IBackgroundJobInfoRetriever>().GetMatchingJobs(completed, 10, 1).Single();
                Assert.Equal(job.Id, found.Id);
                Assert.Equal(JobStatus.Succeded, found.Status);
                Assert.Equal(JobStatus.Succeded, Container.Current.Resolve<IBackgroundJobsProvider>().GetInfoById(job.Id).Status);
                Assert.Equal(1, history.GetCoreCount());
                // Compared in UTC with a 1 ms tolerance instead of exact equality.
                Assert.Equal(found.StartTime.ToUniversalTime(), history.GetLatestJobStartTime(), TimeSpan.FromMilliseconds(1));
            });
        }

        [Fact]
        public void AJobHeldOnlyInTheJobHistoryIsFoundByTheDeferredSearchProjectedToItsId()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var job = FinishJob();
                // What the Core's cleanup does once a completed job's lifetime in memory is over.
                Container.Current.Resolve<IBackgroundJobsOrganizer>().RemoveCompletedOlderThen(DateTime.UtcNow);

                var completed = new BackgroundJobSearchParameters { JobStatusFlags = JobStatusFlags.Completed };
                // The id selectors project each match to its id. The result is disposable, so the
                // using block ends the deferred search once the single id has been read.
                using (var found = Container.Current.Resolve<IBackgroundJobInfoRetriever>().GetMatchingJobsDeferred(completed, x => x.Id, x => x.JobId))
                {
                    Assert.Equal(job.Id, found.Single());
                }
            });
        }

        private static IBackgroundJob FinishJob()
        {
            var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(
                new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage });
            // Wait blocks until the job ends, but that alone does not show the history record
            // exists yet.
            job.Wait();
            // Eventually polls until the storage Count() is 1, so callers can query the history
            // right away.
            StartedCoreWithDatabase.Eventually(() => Container.Current.Resolve<IReportsStorageService>().Count() == 1);
            return job;
        }
    }
}
