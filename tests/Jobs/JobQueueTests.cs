/*
 * Drives the queue of a started Core through IBackgroundJobService. Jobs are pushed, waited on
 * with a 10000 ms limit, and watched through their Starting and Changed events. Release holds the
 * queue by setting State to WaitForJobsFinish, pushes the jobs, and lets the caller attach
 * handlers. It then sets State back to Running, so the handlers are in place before any of those
 * jobs can start. Starting handlers read RunningJobs to see what else is running at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Limitation;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Jobs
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
                // One job is finished first, so the pairs below are pushed into a queue that has
                // already run a job.
                service.PushJobToStart(PersistCoreState()).Wait();

                // Ten rounds of two simultaneous pushes each.
                for (var i = 0; i < 10; i++)
                {
                    var pair = new IBackgroundJob[2];
                    // Each parallel body writes only its own slot n, so the array needs no lock.
                    Parallel.For(0, 2, n => pair[n] = service.PushJobToStart(PersistCoreState()));

                    // The message lists the statuses, so a failure shows which job did not end
                    // within 10000 ms.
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

                // Only the first job gets a handler; when it starts, it records every id listed as
                // running at that moment.
                var jobs = Release(service, 2, PersistCoreState, queued => queued[0].Starting += (_, __) => listed.AddRange(service.BackgroundJobsProvider.RunningJobs.Select(x => x.Id)));

                // Exactly one id: the starting job is already listed, and the second job is not.
                Assert.Equal(new[] { jobs[0].Id }, listed);
            });
        }

        [Fact]
        public void RollupsReleasedTogetherRunWithoutWaitingOnACoreThatIsNoAppliance()
        {
            StartedCore.Run(() =>
            {
                var blocked = false;

                // The |= keeps blocked true once any change of any rollup reports Blocked.
                var rollups = Release(Container.Current.Resolve<IBackgroundJobService>(), 3, () => new RollupJobRequest(),
                    queued => queued.ToList().ForEach(x => x.Changed += (_, e) => blocked |= e.Info.Status == JobStatus.Blocked));

                // Status and Phase go into the message, so a rollup that did not end shows where
                // it stopped.
                Assert.True(rollups.All(x => x.Wait(10000)), string.Join(", ", rollups.Select(x => x.Status + " " + x.Phase)));
                Assert.False(blocked);
            });
        }

        [Fact]
        public void RollupsReleasedTogetherRunOneAfterAnotherUnderACapOfOne()
        {
            StartedCore.Run(() =>
            {
                var service = Container.Current.Resolve<IBackgroundJobService>();
                ((VersionLimitationManager)Container.Current.Resolve<IVersionLimitationManager>()).ApplyVersionLimitations(new VersionLimitations
                {
                    RollupLimitations = { Enabled = true, IsNumberOfSimultaneousRollupsLimited = true, MaxNumberOfSimultaneousRollups = 1 }
                });
                // Starts true and is and-ed in every Starting handler, so it stays true only if
                // each starting rollup sees just its own id in RunningJobs.
                var alone = true;

                // Becomes false if a rollup starts while another is listed as running, or while it
                // is not listed itself.
                var rollups = Release(service, 3, () => new RollupJobRequest(), queued => queued.ToList().ForEach(x => x.Starting += (_, __) =>
                    alone &= service.BackgroundJobsProvider.RunningJobs.Select(y => y.Id).SequenceEqual(new[] { x.Id })));

                Assert.True(rollups.All(x => x.Wait(10000)), string.Join(", ", rollups.Select(x => x.Status + " " + x.Phase)));
                Assert.True(alone);
            });
        }

        /// <summary>
        /// Queues that many jobs while the queue is held, hands them to <paramref name="watch"/>, then lets them go together.
        /// </summary>
        private static IList<IBackgroundJob> Release(IBackgroundJobService service, int count, Func<BackgroundJobRequest> request, Action<IList<IBackgroundJob>> watch)
        {
            // Set before any push, so none of the new jobs can start before watch has attached its
            // handlers.
            service.State = BackgroundJosProcessingState.WaitForJobsFinish;
            var jobs = Enumerable.Range(0, count).Select(_ => service.PushJobToStart(request())).ToList();
            watch(jobs);
            // Set only after watch returns, so the jobs are let go together.
            service.State = BackgroundJosProcessingState.Running;
            return jobs;
        }

        private static BackgroundJobRequest PersistCoreState()
        {
            return new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage };
        }
    }
}
