using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The started Core's same-repository rules between the jobs of one DVM repository.
    /// </summary>
    public class RepositoryJobsHeldApartTests
    {
        [Fact]
        public void AnIndexFileDeleteWaitsForTheNightlyDeferredDeleteOfItsRepositoryAndThenRuns()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var jobs = Container.Current.Resolve<IBackgroundJobService>();
                // The nightly job waits 30 s for a queued file version before it ends.
                var nightly = jobs.PushJobToStart(new NightlyDeferredDeleteJobRequest { RepositoryId = repository.Id, MaxJobDurationTime = TimeSpan.FromHours(1) });

                var delete = jobs.PushJobToStart(new IndexFileDeleteJobRequest { RepositoryId = repository.Id });

                Assert.Equal(JobStatus.Blocked, delete.Status);
                Assert.Equal(nightly.Id, delete.BlockerJobId);
                nightly.Cancel();
                Assert.Equal(JobStatus.Succeeded, DvmRepositoryCreationTests.Wait(delete).Status);
            });
        }
    }
}
