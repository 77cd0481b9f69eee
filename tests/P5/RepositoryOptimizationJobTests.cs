using System;
using System.Collections.Generic;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Repositories;
using Xunit;

namespace Replay.Core.Tests.P5
{
    public class RepositoryOptimizationJobTests
    {
        private readonly Guid _repositoryId = Guid.NewGuid();
        private readonly List<bool> _emitted = new List<bool>();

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
            var repositories = new Fake<IRepositoriesDictionary<IRepository>>().On("get_Item", _ => repository);
            return new Job(request)
            {
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Returns("get_AllRepositories", repositories.Object).Object,
            };
        }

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
            var optimizer = new Fake<IRepositoryOptimizer>()
                .Returns("get_TotalWork", 10UL)
                .On("Do", args => { ((Action<ulong>)args[0])(4); return null; });
            var job = CreateJob(DvmRepository(optimizer), optimizer, forciblyRebuildPlan: true);

            job.Run();

            Assert.Equal(new[] { true }, _emitted);
            Assert.Contains("Do", optimizer.Calls);
            Assert.Contains("Dispose", optimizer.Calls);
            Assert.Equal(10UL, job.TotalWork);
            Assert.Equal(10UL, job.Progress);
            Assert.Equal(_repositoryId, job.RepositoryId);
        }

        [Fact]
        public void ARepositoryThatIsNotDvmCanNotBeOptimized()
        {
            var optimizer = new Fake<IRepositoryOptimizer>();
            var job = CreateJob(new Fake<IRepository>().Returns("get_Name", "o3e").Object, optimizer);

            Assert.Throws<InvalidOperationException>(() => job.Run());
            Assert.Empty(optimizer.Calls);
        }
    }
}
