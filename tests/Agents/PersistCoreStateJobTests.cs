using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// The job that saves the Core state, as the schedule starts it in the started Core.
    /// </summary>
    public class PersistCoreStateJobTests
    {
        [Fact]
        public void TheJobRunsOnACoreWithoutRepositories()
        {
            StartedCore.Run(() =>
            {
                var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(
                    new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage, RetentionInterval = TimeSpan.Zero });

                job.Wait();

                Assert.Null(job.FailureReasonException);
                Assert.Equal(JobStatus.Succeded, job.Status);
            });
        }
    }
}
