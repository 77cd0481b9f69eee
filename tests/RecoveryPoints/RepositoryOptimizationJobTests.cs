/*
 * Tests the repository optimization job in two ways. The first way uses a Job subclass with a
 * faked repository and optimizer, driven by Run. The second way runs the real job on a repository
 * that has just been rolled up. In the faked tests, a repositories dictionary answers any key with
 * the given repository, so the request's random RepositoryId always resolves. The end-to-end test
 * builds three chained images, refreshes the catalog and forces a rollup, waiting for it to
 * finish. It then optimizes the repository and reads both remaining images back byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RepositoryOptimizationJobTests
    {
        private readonly Guid _repositoryId = Guid.NewGuid();
        /// <summary>
        /// Holds the flag passed to each EmitRepositoryOptimizer call. xUnit makes a new instance
        /// per test, so the list starts empty in every test.
        /// </summary>
        private readonly List<bool> _emitted = new List<bool>();

        /// <summary>
        /// Sets RateCalculatorFactory in the constructor, before the job can use it. Run calls
        /// Initialize before JobActionInternal, so the job's initialization has run before the
        /// action executes.
        /// </summary>
        private sealed class Job : RepositoryOptimizationJob
        {
            public Job(RepositoryOptimizationJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Run()
            {
                Initialize();
                JobActionInternal();
            }
        }

        private Job CreateJob(IRepository repository, Fake<IRepositoryOptimizer> optimizer, bool forciblyRebuildPlan = false)
        {
            var request = new RepositoryOptimizationJobRequest { RepositoryId = _repositoryId, ForciblyRebuildPlan = forciblyRebuildPlan };
            // The lambda ignores its key, so any RepositoryId looks up the same repository.
            var repositories = new Fake<IRepositoriesDictionary<IRepository>>().On("get_Item", _ => repository);
            return new Job(request)
            {
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Returns("get_AllRepositories", repositories.Object).Object,
            };
        }

        /// <summary>
        /// Only this fake implements IDvmRepositoryInternal. Its EmitRepositoryOptimizer records
        /// its first argument as a bool and returns the given optimizer.
        /// </summary>
        private IRepository DvmRepository(Fake<IRepositoryOptimizer> optimizer)
        {
            return new Fake<IDvmRepositoryInternal>()
                .Returns("get_Name", "repo")
                .On("EmitRepositoryOptimizer", args => { _emitted.Add((bool)args[0]); return optimizer.Object; })
                .Object;
        }

        [Fact]
        public void TheJobRunsTheRepositoryOptimizerToTheEnd()
        {
            // TotalWork is 10, but Do reports just 4 through the callback in its first argument.
            var optimizer = new Fake<IRepositoryOptimizer>()
                .Returns("get_TotalWork", 10UL)
                .On("Do", args => { ((Action<ulong>)args[0])(4); return null; });
            var job = CreateJob(DvmRepository(optimizer), optimizer, forciblyRebuildPlan: true);

            job.Run();

            // A single emit with true is expected, matching the ForciblyRebuildPlan flag passed to
            // CreateJob.
            Assert.Equal(new[] { true }, _emitted);
            Assert.Contains("Do", optimizer.Calls);
            Assert.Contains("Dispose", optimizer.Calls);
            Assert.Equal(10UL, job.TotalWork);
            // Progress is expected to be 10, not the 4 that Do reported, so the job must end at
            // its full TotalWork.
            Assert.Equal(10UL, job.Progress);
            Assert.Equal(_repositoryId, job.RepositoryId);
        }

        [Fact]
        public void ARepositoryThatIsNotDvmCanNotBeOptimized()
        {
            var optimizer = new Fake<IRepositoryOptimizer>();
            // A plain IRepository fake that is not IDvmRepositoryInternal, so it has no
            // EmitRepositoryOptimizer.
            var job = CreateJob(new Fake<IRepository>().Returns("get_Name", "o3e").Object, optimizer);

            Assert.Throws<InvalidOperationException>(() => job.Run());
            // The job must throw before touching the optimizer in any way.
            Assert.Empty(optimizer.Calls);
        }

        [Fact]
        public void TheOptimizationOfARepositoryWithPartlyWrittenImagesRightAfterARollupSucceedsAndTheImagesReadBack()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var agentId = Guid.NewGuid();
                // blocks(v, n) gives n runs of 8192 bytes, all equal to v.
                Func<byte, int, byte[]> blocks = (value, count) => Enumerable.Repeat(value, count * 8192).ToArray();
                // The first two images are timestamped one and two hours after midnight on the
                // same day, eight days back. The third is built on the second with a null
                // timestamp.
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, agentId, null, DateTime.UtcNow.Date.AddDays(-8).AddHours(1), blocks(0x11, 3));
                image = DvmVolumeImageBuildingTests.BuildImage(repository, agentId, image, DateTime.UtcNow.Date.AddDays(-8).AddHours(2), blocks(0x22, 1));
                DvmVolumeImageBuildingTests.BuildImage(repository, agentId, image, null, blocks(0x33, 1));
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                var agent = Container.Current.Resolve<IAgentsProvider>().AllKnownAgents[agentId];
                // ForceRollup's result is used to look up the rollup's background job, and Wait
                // holds the test until that job ends, before optimization starts.
                DvmRepositoryCreationTests.Wait(Container.Current.Resolve<IBackgroundJobsProvider>().FindById(Container.Current.Resolve<IRollupService>().ForceRollup(agent)));

                var job = DvmRepositoryCreationTests.RunJob(new RepositoryOptimizationJobRequest { RepositoryId = repository.Id, ForciblyRebuildPlan = true });

                Assert.Equal(JobStatus.Succeeded, job.Status);
                // Ordering by replay timestamp puts the day's kept image first and the latest
                // image second.
                var images = Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => x.AgentId == agentId).OrderBy(x => x.Header.ReplayInfo.UtcTimestamp).ToList();
                Assert.Equal(2, images.Count);
                for (var index = 0; index < images.Count; index++)
                {
                    var volume = DvmVolumeImageBuildingTests.ReadVolume(images[index]);
                    // The rollup kept the day's first image and merged the second into the latest one.
                    Assert.Equal(blocks(index == 0 ? (byte)0x11 : (byte)0x33, 1).Concat(blocks(0x11, 2)).Concat(new byte[volume.Length - (3 * 8192)]), volume);
                }
            });
        }
    }
}
