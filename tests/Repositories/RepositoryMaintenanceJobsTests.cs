/*
 * Tests the repository maintenance and integrity-check jobs by giving each one fake services. The
 * fake job builder hands out fake child jobs. When a child is started it appends its interface
 * name to _started, and when it is waited on it throws whatever exception _failing holds for its
 * type. Each test then compares the recorded start order and the exception the parent job
 * surfaces. xUnit builds a new instance of the class for every test, so both collections start
 * empty each time. Maintenance and IntegrityCheck build the two parent jobs, and both share
 * Builder, Organizer and Child.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// Maintaining a repository and checking its integrity: both run their child jobs (check, mount, load, ...)
    /// in their order and keep the first failure.
    /// </summary>
    public class RepositoryMaintenanceJobsTests
    {
        /// <summary>
        /// Names of child job interfaces in the order their StartJob was called. A kind that is
        /// started twice appears twice, which is how the retry test counts mount attempts.
        /// </summary>
        private readonly List<string> _started = new List<string>();
        /// <summary>
        /// Exception to throw from Wait, keyed by child interface type. Types with no entry
        /// complete normally. The stored instance itself is thrown, so tests can use Assert.Same to
        /// check that the parent rethrows it unwrapped.
        /// </summary>
        private readonly Dictionary<Type, Exception> _failing = new Dictionary<Type, Exception>();

        [Fact]
        public void MaintenanceMountsTheRepositoryThenLoadsItsRecoveryPoints()
        {
            var id = Guid.NewGuid();
            var maintenance = new Fake<IRepositoriesMaintenanceManager>();
            var job = Maintenance(id, maintenance.Object);

            RepositoryJobsTests.Run(job);

            // Maintenance expects exactly a mount followed by a load, with no check, recalculation
            // or read-check child. Assert.Equal compares the sequences, so the order matters.
            Assert.Equal(new[] { "IMountRepositoryJob", "ILoadRecoveryPointsJob" }, _started);
            // Contains only demands that both manager calls happened, not their order relative to
            // the child jobs.
            Assert.Contains("SetMaintenanceRepositoryStarted", maintenance.Calls);
            Assert.Contains("SetMaintenanceRepositoryFinished", maintenance.Calls);
        }

        [Fact]
        public void AFailedMountIsTriedOnceMoreAndItsFirstFailureIsTheJobsFailure()
        {
            // The domain exception is wrapped in an AggregateException, the shape Task.Wait
            // raises. The test expects the parent job to surface this outer instance itself.
            var failure = new AggregateException(new RepositoryUnavailableException("disk offline"));
            // The entry is never removed, so the second mount attempt fails as well and the load
            // phase is never reached.
            _failing[typeof(IMountRepositoryJob)] = failure;
            var job = Maintenance(Guid.NewGuid(), new Fake<IRepositoriesMaintenanceManager>().Object);

            var error = Assert.Throws<AggregateException>(() => RepositoryJobsTests.Run(job));

            Assert.Same(failure, error);
            // Exactly two mount starts and no load: after the first failure the mount is tried
            // once more and then the job gives up. A third attempt would break this assertion.
            Assert.Equal(new[] { "IMountRepositoryJob", "IMountRepositoryJob" }, _started);
        }

        [Fact]
        public void TheIntegrityCheckRunsEveryPhaseInOrderAndRecordsACleanRepository()
        {
            var configuration = new RepositoryConfiguration();
            configuration.FileConfigurations.Add(new RepositoryFileConfiguration { Id = Guid.NewGuid() });
            var updates = 0;
            // Each UpdateConfiguration call on the fake repository increments updates through the
            // callback.
            var job = IntegrityCheck(configuration, () => updates++);

            RepositoryJobsTests.Run(job);

            Assert.Equal(
                new[] { "ICheckRepositoryJob", "IMountRepositoryJob", "ILoadRecoveryPointsJob", "IRecalculateDeduplicationCacheJob", "IRepositoryVolumesReadCheckJob" },
                _started);
            // The state is read from the same configuration object the fake returns as
            // Configuration, so the job writes its result into it and saves it once.
            Assert.Equal(RepositoryCheckState.NoProblemsFound, configuration.RepositoryCheckState);
            Assert.Equal(1, updates);
        }

        [Fact]
        public void BadRecordsFailTheIntegrityCheckAsCorruptionAfterTheOtherPhasesRan()
        {
            var configuration = new RepositoryConfiguration();
            var updates = 0;
            // The check phase fails with bad records. The test expects the parent to turn this
            // into a RepositoryCorruptionException rather than rethrow it.
            _failing[typeof(ICheckRepositoryJob)] = new AggregateException(new BadRecordsFoundException("overlapped records"));
            var job = IntegrityCheck(configuration, () => updates++);

            Assert.Throws<RepositoryCorruptionException>(() => RepositoryJobsTests.Run(job));

            // All five phases still start even though the first one failed, so the failure is only
            // raised after the remaining phases have run.
            Assert.Equal(5, _started.Count);
            // No configuration update happens on failure, so the check state is not saved.
            Assert.Equal(0, updates);
        }

        /// <summary>
        /// Builds a maintenance job for a fake DVM repository with the given id. GetInfo returns an
        /// empty RepositoryInfo and GetStoragesToCheck returns an empty array. Both settings
        /// readers return default configurations, and the services the test does not inspect are
        /// bare fakes.
        /// </summary>
        private MaintainRepositoryJob Maintenance(Guid id, IRepositoriesMaintenanceManager maintenanceManager)
        {
            var repository = RepositoryJobsTests.Repository<IDvmRepository>(id, "Repository1", fake => fake
                .Returns("GetInfo", new RepositoryInfo())
                .Returns("GetStoragesToCheck", new Guid[0]));
            var job = new MaintainRepositoryJob(new MaintainRepositoryJobRequest { RepositoryId = id })
            {
                RepositoriesProvider = RepositoryJobsTests.Provider(repository),
                BackgroundJobInstanceBuilder = Builder(),
                BackgroundJobsOrganizer = Organizer(),
                BackgroundJobRepositoriesRetrieverFactory = new Fake<IBackgroundJobRepositoriesRetrieverFactory>().Object,
                RecoveryPointsStorage = new Fake<IRecoveryPointsStorage>().Object,
                RepositoriesMaintenanceManager = maintenanceManager,
                CoreSettingsService = new Fake<ICoreSettingsService>().Returns("ReadConfiguration", new CoreSettings()).Object,
                DvmRepositoryService = new Fake<IDvmRepositoryService>().Returns("ReadConfiguration", new RepositoryServiceConfiguration()).Object,
            };
            return RepositoryJobsTests.Init(job);
        }

        /// <summary>
        /// The fake repository returns the caller's configuration object and runs onUpdate on
        /// UpdateConfiguration. This lets the test read the check state the job stores and count
        /// how many times it is saved. The recovery points provider reports no volume images.
        /// </summary>
        private CheckRepositoryIntegrityJob IntegrityCheck(RepositoryConfiguration configuration, Action onUpdate)
        {
            var id = Guid.NewGuid();
            var repository = RepositoryJobsTests.Repository<IDvmRepository>(id, "Repository1", fake => fake
                .Returns("get_Configuration", configuration)
                .On("UpdateConfiguration", _ => { onUpdate(); return null; }));
            var job = new CheckRepositoryIntegrityJob(new CheckRepositoryIntegrityJobRequest { RepositoryId = id })
            {
                RepositoriesProvider = RepositoryJobsTests.Provider(repository),
                BackgroundJobInstanceBuilder = Builder(),
                BackgroundJobsOrganizer = Organizer(),
                RepositoriesMaintenanceManager = new Fake<IRepositoriesMaintenanceManager>().Object,
                RepositoryJobHelper = new Fake<IRepositoryJobHelper>().Object,
                LocalMountService = new Fake<ILocalMountService>().Object,
                RemoteMountService = new Fake<IRemoteMountService>().Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("get_VolumeImages", new IVolumeImage[0]).Object,
                CheckHelperFactory = new Fake<ICheckJobHelperFactory>()
                    .Returns("Create", new Fake<ICheckJobHelper>().Returns("GetVolumeNamesForSummary", string.Empty).Object).Object,
            };
            return RepositoryJobsTests.Init(job);
        }

        private static IBackgroundJobsOrganizer Organizer()
        {
            // Task.FromResult(0) is already completed, so any caller that awaits or waits on
            // CancelWhere continues at once.
            return new Fake<IBackgroundJobsOrganizer>().Returns("CancelWhere", Task.FromResult(0)).Object;
        }

        /// <summary>
        /// Hands out a child job of the kind each request asks for; starting one records its kind, waiting on it
        /// throws the failure set for its kind.
        /// </summary>
        private IBackgroundJobInstanceBuilder Builder()
        {
            return new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                var request = args[0];
                if (request is CheckRepositoryRequest)
                {
                    return Child<ICheckRepositoryJob>();
                }

                if (request is MountRepositoryJobRequest)
                {
                    return Child<IMountRepositoryJob>();
                }

                if (request is LoadRecoveryPointsJobRequest)
                {
                    return Child<ILoadRecoveryPointsJob>();
                }

                if (request is RecalculateDeduplicationCacheRequest)
                {
                    return Child<IRecalculateDeduplicationCacheJob>();
                }

                if (request is RepositoryVolumesReadCheckJobRequest)
                {
                    return Child<IRepositoryVolumesReadCheckJob>();
                }

                // Any request type not listed here fails with its type name, so a parent asking
                // for an unmodelled child fails loudly instead of receiving null.
                throw new ArgumentException(request.GetType().Name);
            }).Object;
        }

        /// <summary>
        /// Each call returns a fresh fake. Task returns a Task that is created here but not
        /// started. The failure lookup runs when Wait is called, not when the child is built, so an
        /// entry added to _failing later still applies.
        /// </summary>
        private T Child<T>()
            where T : class, IChildBackgroundJob
        {
            return new Fake<T>()
                .Returns("get_Task", new Task(() => { }))
                .On("StartJob", _ => { _started.Add(typeof(T).Name); return null; })
                .On("Wait", _ =>
                {
                    Exception failure;
                    if (_failing.TryGetValue(typeof(T), out failure))
                    {
                        throw failure;
                    }

                    return null;
                }).Object;
        }
    }
}
