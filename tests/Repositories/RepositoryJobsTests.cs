/*
 * Tests the repository background jobs by building each job with faked collaborators, preparing it
 * with Init and executing its non-public job action with Run, outside any scheduler. Repository
 * builds fake repositories of any repository interface, all mounted DVM ones with an empty
 * configuration. Provider wraps them in a real RepositoriesStorage that serves as the job's
 * repositories provider. Each test checks what the job asked of the fakes, the progress it ended
 * at and which exceptions it let through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DedupeVolumeManager.Jobs;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The repository jobs: mount, file system check, dedupe cache persisting, delete and recovery points load.
    /// </summary>
    public class RepositoryJobsTests
    {
        /// <summary>
        /// A shared parent job whose token is never cancelled, given to every request that takes a
        /// parent.
        /// </summary>
        private static readonly IParentBackgroundJob Parent = new Fake<IParentBackgroundJob>()
            .Returns("get_CancellationToken", CancellationToken.None).Object;

        [Fact]
        public void TheMountJobMountsTheRepositoryWithItsRequestAndEndsAtFullProgress()
        {
            var id = Guid.NewGuid();
            MountRepositoryRequest mounted = null;
            // The fake keeps the request passed to Mount and reports 1 of 2 through the progress
            // callback before returning.
            var repository = Repository<IDvmRepository>(id, "Repository1", fake => fake.On("Mount", args =>
            {
                mounted = (MountRepositoryRequest)args[0];
                ((ProgressCallback)args[1])(1, 2);
                return null;
            }));
            var request = new MountRepositoryJobRequest { ParentBackgroundJob = Parent, RepositoryId = id, RefreshRecoveryPointsCache = true };
            var job = Init(new MountRepositoryJob(request) { RepositoriesProvider = Provider(repository) });

            Run(job);

            Assert.Same(request, mounted);
            // The mount reported only half its work, yet the job ends at 100, so it sets full
            // progress itself after Mount returns.
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void MountingAnUnknownRepositoryIsRefused()
        {
            var job = Init(new MountRepositoryJob(new MountRepositoryJobRequest { ParentBackgroundJob = Parent, RepositoryId = Guid.NewGuid() })
            {
                RepositoriesProvider = Provider(),
            });

            // Init succeeded with the unknown id; the refusal comes only when the action runs.
            Assert.Throws<InvalidOperationException>(() => Run(job));
        }

        [Fact]
        public void TheCheckJobChecksEachListedFileSystemOfADvmRepository()
        {
            var id = Guid.NewGuid();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var checkedFiles = new List<Guid>();
            // Each check records its file system id, reports 0.5 through the callback passed as
            // the third argument and completes at once.
            var repository = Repository<IDvmRepository>(id, "Repository1", fake => fake.On("StartFileCheck", args =>
            {
                checkedFiles.Add((Guid)args[0]);
                ((Action<object, double>)args[2])(null, 0.5);
                return Task.FromResult(0);
            }));
            var job = Init(new CheckRepositoryJob(new CheckRepositoryRequest
            {
                ParentBackgroundJob = Parent,
                RepositoryId = id,
                RepositoryFileSystemIdCollection = new RepositoryFileSystemIdCollection(new[] { first, second }),
            }) { RepositoriesProvider = Provider(repository) });

            Run(job);

            // The file systems are checked in the order listed, and progress ends equal to
            // TotalWork.
            Assert.Equal(new[] { first, second }, checkedFiles);
            Assert.Equal(job.TotalWork, job.Progress);
        }

        [Fact]
        public void AFailedFileSystemCheckFailsTheJobAndStopsTheLaterChecks()
        {
            var id = Guid.NewGuid();
            var checks = 0;
            var repository = Repository<IDvmRepository>(id, "Repository1", fake => fake.On("StartFileCheck", args =>
            {
                checks++;
                // The check's task faults on another thread, so the job surfaces an
                // AggregateException whose base exception is the original one.
                return Task.Run(() => { throw new BadRecordsFoundException("overlapped records"); });
            }));
            var job = Init(new CheckRepositoryJob(new CheckRepositoryRequest
            {
                ParentBackgroundJob = Parent,
                RepositoryId = id,
                RepositoryFileSystemIdCollection = new RepositoryFileSystemIdCollection(new[] { Guid.NewGuid(), Guid.NewGuid() }),
            }) { RepositoriesProvider = Provider(repository) });

            var error = Assert.Throws<AggregateException>(() => Run(job));

            Assert.IsType<BadRecordsFoundException>(error.GetBaseException());
            // Only the first check ran: its failure stops the loop before the second file system
            // is checked.
            Assert.Equal(1, checks);
        }

        [Fact]
        public void TheDedupeCacheOfEveryMountedVolumeIsPersistedAndCounted()
        {
            var flushed = new List<string>();
            // Three repositories with 10, 20 and 5 unique records; the second one's volume is not
            // mounted.
            var mounted1 = DvmWithVolume("Repository1", true, 10, flushed);
            var unmounted = DvmWithVolume("Repository2", false, 20, flushed);
            var mounted2 = DvmWithVolume("Repository3", true, 5, flushed);
            var job = Init(new PersistDedupeCacheJob(new PersistDedupeCacheJobRequest())
            {
                RepositoriesProvider = Provider(mounted1, unmounted, mounted2),
            });

            Run(job);

            // Sorting makes the check independent of the order in which the volumes are flushed.
            Assert.Equal(new[] { "Repository1", "Repository3" }, flushed.OrderBy(x => x));
            // The summary begins with the sum over mounted volumes, 10 + 5 = 15; the unmounted
            // volume's 20 is left out.
            Assert.StartsWith("15 ", job.Summary);
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void AFailedPersistFailsTheJob()
        {
            var volume = new Fake<IDedupeVolume>()
                .Returns("get_IsMounted", true)
                .On("Flush", _ => { throw new DedupeVolumeManagerException("flush failed"); });
            var repository = Repository<IDvmRepositoryInternal>(Guid.NewGuid(), "Repository1", fake => fake.Returns("get_Volume", volume.Object));
            var job = Init(new PersistDedupeCacheJob(new PersistDedupeCacheJobRequest()) { RepositoriesProvider = Provider(repository) });

            // Here the flush error escapes unwrapped, and progress never reaches 100.
            Assert.Throws<DedupeVolumeManagerException>(() => Run(job));
            Assert.NotEqual(100UL, job.Progress);
        }

        [Fact]
        public void DeletingADvmRepositoryWritesTheRepositoriesListEvenWhenItCannotBeReached()
        {
            var id = Guid.NewGuid();
            var repository = Repository<IDvmRepository>(id, "Repository1");
            // Writing the repositories list fails as unavailable, yet Run completes, so the job
            // absorbs that error after the delete.
            var service = new Fake<IDvmRepositoryService>()
                .On("WriteRepositoriesConfiguration", _ => { throw new RepositoryUnavailableException("unreachable"); });
            var job = Init(new DeleteRepositoryJob(new DeleteRepositoryJobRequest { RepositoryId = id })
            {
                RepositoriesProvider = Provider(repository),
                DvmRepositoryService = service.Object,
                RepositoryJobHelper = new Fake<IRepositoryJobHelper>().Object,
            });

            Run(job);

            // The service saw exactly DeleteRepository and then WriteRepositoriesConfiguration.
            Assert.Equal(new[] { "DeleteRepository", "WriteRepositoriesConfiguration" }, service.Calls);
        }

        [Fact]
        public void DeletingAnUnknownRepositoryIsRefused()
        {
            // Built without Init, because Initialize itself is the call expected to throw for an
            // unknown id; the rate calculator factory is set by hand as Init would.
            var job = new DeleteRepositoryJob(new DeleteRepositoryJobRequest { RepositoryId = Guid.NewGuid() })
            {
                RepositoriesProvider = Provider(),
                RateCalculatorFactory = new RateCalculatorFactory(),
            };

            Assert.Throws<ArgumentException>(() => job.Initialize());
        }

        [Fact]
        public void LoadingRecoveryPointsCreatesTheRecoveryPointsOnlyMachinesOfTheRepository()
        {
            var id = Guid.NewGuid();
            var repository = Repository<IDvmRepository>(id, "Repository1");
            // The loader reports 3 of 4 and returns; the job still ends at 100.
            var loader = new Fake<IRecoveryPointsLoader>().On("LoadRecoveryPoints", args => { ((ProgressCallback)args[1])(3, 4); return null; });
            var ours = new AgentRecoveryPointsInfo { AgentId = Guid.NewGuid(), RepositorySummaryInfo = new RepositorySummaryInfo { Id = id } };
            // ours belongs to the loaded repository and others to a different one, so only ours
            // should become an agent.
            var others = new AgentRecoveryPointsInfo { AgentId = Guid.NewGuid(), RepositorySummaryInfo = new RepositorySummaryInfo { Id = Guid.NewGuid() } };
            var created = new List<Guid>();
            // No recovery-points-only agents exist yet, so none of the found agents counts as
            // present already.
            var noAgents = new Fake<IAgentsDictionary<IRecoveryPointsOnlyAgent>>().Returns("get_Values", new IRecoveryPointsOnlyAgent[0]).Object;
            var agentsService = new Fake<IAgentsService>()
                .Returns("get_AgentsProvider", new Fake<IAgentsProvider>().Returns("get_RecoveryPointsOnlyAgents", noAgents).Object)
                .On("CreateAgent", args => { created.Add(((AddRecoveryPointsAgentRequest)args[0]).AgentRecoveryPointsInfo.AgentId); return null; });
            var job = Init(new LoadRecoveryPointsJob(new LoadRecoveryPointsJobRequest { ParentBackgroundJob = Parent, RepositoryId = id, RepositoryName = "Repository1" })
            {
                RepositoriesProvider = Provider(repository),
                RecoveryPointsLoaderFactory = new Fake<IRecoveryPointsLoaderFactory>().Returns("Create", loader.Object).Object,
                AgentsRecoveryPointsProvider = new Fake<IAgentsRecoveryPointsProvider>()
                    .Returns("GetRecoveryPointsOnlyAgentsRecoveryPointsInfo", new[] { ours, others }).Object,
                AgentsService = agentsService.Object,
            });

            Run(job);

            // CreateAgent ran once, for the agent whose summary names this repository's id.
            Assert.Equal(new[] { ours.AgentId }, created);
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void LoadingRecoveryPointsOfAnUnknownRepositoryFails()
        {
            var job = Init(new LoadRecoveryPointsJob(new LoadRecoveryPointsJobRequest { ParentBackgroundJob = Parent, RepositoryId = Guid.NewGuid() })
            {
                RepositoriesProvider = Provider(),
            });

            // As with mounting, the unknown id fails only when the action runs.
            Assert.Throws<InvalidOperationException>(() => Run(job));
        }

        /// <summary>
        /// Equality is by reference and the hash comes from the id, so storage lookups find the
        /// fake; setup runs last, on the same fake, so a test can add or replace behaviour.
        /// </summary>
        internal static T Repository<T>(Guid id, string name, Action<Fake<T>> setup = null)
            where T : class, IRepository
        {
            var fake = new Fake<T>();
            var repository = fake.Object;
            fake.On("Equals", a => ReferenceEquals(a[0], repository))
                .On("GetHashCode", _ => id.GetHashCode())
                .Returns("get_Id", id)
                .Returns("get_Name", name)
                .Returns("get_Status", RepositoryStatus.Mounted)
                .Returns("get_RepositoryType", RepositoryType.Dvm)
                .Returns("get_Configuration", new RepositoryConfiguration());
            setup?.Invoke(fake);
            return repository;
        }

        /// <summary>
        /// A real RepositoriesStorage serves as the provider, so unknown ids are handled by the
        /// storage's own lookups.
        /// </summary>
        internal static IRepositoriesProvider Provider(params IRepository[] repositories)
        {
            var storage = new RepositoriesStorage();
            storage.AddRange(repositories);
            return storage;
        }

        /// <summary>
        /// Sets a fresh rate calculator factory before calling Initialize, then returns the job so
        /// it can be used inline.
        /// </summary>
        internal static TJob Init<TJob>(TJob job)
            where TJob : BackgroundJob
        {
            job.RateCalculatorFactory = new RateCalculatorFactory();
            job.Initialize();
            return job;
        }

        /// <summary>
        /// Runs the job's action directly, as its background task would.
        /// </summary>
        internal static void Run(BackgroundJob job)
        {
            // JobActionInternal is a non-public instance property read by reflection; its value is
            // the delegate the job's background task would run.
            var action = (Action)job.GetType()
                .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(job);
            try
            {
                action();
            }
            catch (TargetInvocationException e)
            {
                // A TargetInvocationException is unwrapped so the assertions see the job's own
                // exception type.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Builds a DVM repository whose volume reports the given mount state and unique record
        /// count, and whose Flush records the repository name in flushed.
        /// </summary>
        private static IDvmRepositoryInternal DvmWithVolume(string name, bool mounted, ulong entries, List<string> flushed)
        {
            var statistics = new Fake<IVolumeStatistics>().Returns("get_UniqueRecords", entries).Object;
            var volume = new Fake<IDedupeVolume>()
                .Returns("get_IsMounted", mounted)
                .Returns("GetStatistics", statistics)
                .On("Flush", _ => { flushed.Add(name); return null; });
            return Repository<IDvmRepositoryInternal>(Guid.NewGuid(), name, fake => fake.Returns("get_Volume", volume.Object));
        }
    }
}
