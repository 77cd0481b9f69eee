/*
 * Exercises RepositoriesMaintenanceManager over a real RepositoriesStorage, with faked job and
 * agent providers. Each test adds repositories to storage, then drives the manager through
 * SetMaintenanceRepositoryStarted and SetMaintenanceRepositoryFinished. It then checks the
 * per-repository flags, the whole-set flag, the RepositoryMaintained event and the blocking waits.
 * The last test shows the state query taking a running maintain job's state first and otherwise
 * falling back to the repository's status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RepositoriesMaintenanceManagerTests
    {
        /// <summary>
        /// The fake jobs provider returns the given maintain jobs from GetActiveJobs whatever its
        /// argument; with none given no job is running, so a repository's state comes from storage
        /// alone.
        /// </summary>
        private static RepositoriesMaintenanceManager CreateManager(RepositoriesStorage storage, params IMaintainRepositoryJob[] activeJobs)
        {
            var jobs = new InterfaceFake<IBackgroundJobsProvider>().On("GetActiveJobs", _ => activeJobs).Object;
            var agents = new InterfaceFake<IAgentsProvider>().Object;
            return new RepositoriesMaintenanceManager(storage, jobs, agents);
        }

        [Fact]
        public void MaintenanceOfARepositoryRunsFromStartedToFinished()
        {
            using (var storage = new RepositoriesStorage())
            using (var manager = CreateManager(storage))
            {
                var repository = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository1");
                storage.Add(repository);
                // Starts empty so the final assertion proves the event fired with this
                // repository's id.
                Guid maintained = Guid.Empty;
                manager.RepositoryMaintained += (s, e) => maintained = e.RepositoryId;

                manager.SetMaintenanceRepositoryStarted(repository.Id);
                Assert.True(manager.IsRepositoryMaintaining(repository.Id));
                Assert.False(manager.IsRepositoryMaintained(repository.Id));
                // One repository still in progress is enough to keep the whole set from counting
                // as maintained.
                Assert.False(manager.IsAllRepositoriesMaintained);

                manager.SetMaintenanceRepositoryFinished(repository.Id);
                Assert.True(manager.IsRepositoryMaintained(repository.Id));
                Assert.False(manager.IsRepositoryMaintaining(repository.Id));
                Assert.True(manager.IsAllRepositoriesMaintained);
                Assert.Equal(repository.Id, maintained);
            }
        }

        [Fact]
        public void AllRepositoriesAreMaintainedOnlyWhenEveryOneHasFinished()
        {
            using (var storage = new RepositoriesStorage())
            using (var manager = CreateManager(storage))
            {
                var first = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "First");
                var second = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Second");
                storage.AddRange(new[] { first, second });

                manager.SetMaintenanceRepositoryStarted(first.Id);
                manager.SetMaintenanceRepositoryStarted(second.Id);
                manager.SetMaintenanceRepositoryFinished(first.Id);

                Assert.False(manager.IsAllRepositoriesMaintained);
                manager.SetMaintenanceRepositoryFinished(second.Id);
                Assert.True(manager.IsAllRepositoriesMaintained);
            }
        }

        [Fact]
        public void WaitForARepositoryEndsWhenItsMaintenanceFinishes()
        {
            using (var storage = new RepositoriesStorage())
            using (var manager = CreateManager(storage))
            {
                var repository = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Repository1");
                storage.Add(repository);
                // These calls put the manager in a state where DVM repositories are expected and
                // initialized and O3E ones are not expected, before any wait starts.
                manager.SetExpectingDvmRepositories(true);
                manager.SetExpectingO3ERepositories(false);
                manager.SetAllDvmRepositoriesInitialized();
                manager.SetMaintenanceRepositoryStarted(repository.Id);

                // The wait blocks its caller, so it runs on another thread while the test goes on.
                var wait = Task.Run(() => manager.WaitRepositoryMaintenanceFinished(repository.Id));
                // Not completing within 200 ms is taken as proof that the wait is still blocked
                // while maintenance runs.
                Assert.False(wait.Wait(200));

                manager.SetMaintenanceRepositoryFinished(repository.Id);
                // The 5 s bound keeps a wait that never wakes from hanging the test run.
                Assert.True(wait.Wait(5000));
            }
        }

        [Fact]
        public void StoppedWaitingThrowsForEveryLaterWait()
        {
            using (var storage = new RepositoriesStorage())
            using (var manager = CreateManager(storage))
            {
                manager.SetExpectingDvmRepositories(true);

                // Stopping holds for later calls too: both the timed and the untimed overload
                // throw afterwards, not only a wait already in progress.
                manager.StopWaitingForMaintenanceToFinish();

                Assert.Throws<OperationCanceledException>(() => manager.WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromSeconds(5)));
                Assert.Throws<OperationCanceledException>(() => manager.WaitForMaintenanceOfAllRepositoriesFinished());
            }
        }

        [Fact]
        public void StateComesFromTheRunningMaintenanceJobElseFromTheRepositoryStatus()
        {
            var configured = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "Configured");
            var notInitialized = RepositoriesStorageTests.DvmRepository(Guid.NewGuid(), "New", RepositoryStatus.NotInitialized);
            // This maintain job reports the configured repository as MountingRepository; only the
            // second manager is given it.
            var job = new InterfaceFake<IMaintainRepositoryJob>()
                .On("get_RepositoryId", _ => configured.Id)
                .On("get_RepositoryMaintenanceState", _ => RepositoryMaintenanceState.MountingRepository)
                .Object;

            using (var storage = new RepositoriesStorage())
            {
                storage.AddRange(new[] { configured, notInitialized });
                using (var idle = CreateManager(storage))
                using (var maintaining = CreateManager(storage, job))
                {
                    // idle has no active jobs, so a Connected repository reads NoMaintenance and a
                    // NotInitialized one reads NotConfigured, while maintaining takes the job's
                    // state for the same configured repository.
                    Assert.Equal(RepositoryMaintenanceState.NoMaintenance, idle.GetRepositoryMaintenanceState(configured.Id));
                    Assert.Equal(RepositoryMaintenanceState.NotConfigured, idle.GetRepositoryMaintenanceState(notInitialized.Id));
                    Assert.Equal(RepositoryMaintenanceState.MountingRepository, maintaining.GetRepositoryMaintenanceState(configured.Id));
                }
            }
        }
    }
}
