using System;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;
using Xunit;

namespace Replay.Core.Tests.P2
{
    /// <summary>
    /// Jobs the started Core has finished, as its job history (the database) keeps them.
    /// </summary>
    public class FinishedJobsTests
    {
        [Fact]
        public void AFinishedJobIsStoredWithItsEndTimeAndTheRetentionKeepsIt()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var history = Container.Current.Resolve<IReportsStorageService>();
                var coreId = Container.Current.Resolve<IApplicationIdService>().CoreId;
                history.AddRangeAsync(new[] { new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = coreId, EndTime = DateTime.UtcNow.AddDays(-400) } }).Wait();
                var job = Finish(new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage }, history, 2);

                Container.Current.Resolve<DatabaseRetentionService>().DeleteExpiredRecords();

                StartedCoreWithDatabase.Eventually(() => history.Count() == 1);
                var stored = history.SelectAll().Single();
                Assert.Equal(job.Id, stored.JobId);
                Assert.Equal(job.EndTime, stored.EndTime.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
            });
        }

        /// <summary>Runs the job of the request to its end and waits until the history holds that many records.</summary>
        private static IBackgroundJob Finish(BackgroundJobRequest request, IReportsStorageService history, int records)
        {
            var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(request);
            job.Wait();
            StartedCoreWithDatabase.Eventually(() => history.Count() == records);
            return job;
        }
    }
}
