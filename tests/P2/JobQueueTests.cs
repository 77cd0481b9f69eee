using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Xunit;

namespace Replay.Core.Tests.P2
{
    /// <summary>
    /// The started Core's queue of jobs: the jobs pushed to it are started, each when it may run, and run to their end.
    /// </summary>
    public class JobQueueTests
    {
        [Fact]
        public void JobsPushedTogetherAfterAnEarlierJobAllRunToTheirEnd()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IBackgroundJobService>();
                service.PushJobToStart(PersistCoreState()).Wait();

                for (var i = 0; i < 10; i++)
                {
                    var pair = new IBackgroundJob[2];
                    Parallel.For(0, 2, n => pair[n] = service.PushJobToStart(PersistCoreState()));

                    Assert.True(pair.All(x => x.Wait(10000)), string.Join(", ", pair.Select(x => x.Status)));
                }
            });
        }

        [Fact]
        public void AJobStartedBeforeAnotherQueuedWithItIsTheOnlyOneListedAsRunning()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IBackgroundJobService>();
                var listed = new List<Guid>();

                var jobs = Release(service, 2, PersistCoreState, queued => queued[0].Starting += (_, __) => listed.AddRange(service.BackgroundJobsProvider.RunningJobs.Select(x => x.Id)));

                Assert.Equal(new[] { jobs[0].Id }, listed);
            });
        }

        /// <summary>
        /// Queues that many jobs while the queue is held, hands them to <paramref name="watch"/>, then lets them go together.
        /// </summary>
        private static IList<IBackgroundJob> Release(IBackgroundJobService service, int count, Func<BackgroundJobRequest> request, Action<IList<IBackgroundJob>> watch)
        {
            service.State = BackgroundJosProcessingState.WaitForJobsFinish;
            var jobs = Enumerable.Range(0, count).Select(_ => service.PushJobToStart(request())).ToList();
            watch(jobs);
            service.State = BackgroundJosProcessingState.Running;
            return jobs;
        }

        private static BackgroundJobRequest PersistCoreState()
        {
            return new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage };
        }
    }
}
