using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Tests.P3;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P5
{
    /// <summary>
    /// Volume images built through the started Core's volume image builder factory into a DVM repository it created.
    /// </summary>
    public class DvmVolumeImageBuildingTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void ABuiltImageIsInTheCatalogUnderItsHeader()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var replayId = BuildImage(repository).ReplayInfo.Id;

                var image = Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId).Values.Single().VolumeImages.Single();
                Assert.Equal("C:", image.Header.DisplayName);
                Assert.Equal(replayId, image.Header.ReplayInfo.Id);
            });
        }

        [Fact]
        public void TheRecoveryPointsOfAnAgentInADvmRepositoryAreDeleted()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                BuildImage(repository);

                var job = Container.Current.Resolve<IRecoveryPointsService>().DeleteAgentRecoveryPoints(_agentId);
                ((IProlongedAction)job).Wait();

                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Empty(Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId));
            });
        }

        [Fact]
        public void AForcedRollupOfAMachineWithRecoveryPointsInADvmRepositorySucceeds()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                BuildImage(repository);
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
                var agent = Container.Current.Resolve<IAgentsProvider>().AllKnownAgents[_agentId];

                var job = Container.Current.Resolve<IBackgroundJobsProvider>().FindById(Container.Current.Resolve<IRollupService>().ForceRollup(agent));
                ((IProlongedAction)job).Wait();

                Assert.Equal(JobStatus.Succeeded, job.Status);
            });
        }

        internal VolumeImageHeader BuildImage(IRepository repository)
        {
            var header = new VolumeImageHeader
            {
                Name = new VolumeName(@"\\?\Volume{" + Guid.NewGuid() + @"}\", "C:"),
                DisplayName = "C:",
                ReplayInfo = new ReplayInfo { Id = Guid.NewGuid(), Number = 1, UtcTimestamp = DateTime.UtcNow, DependentVolumeNames = new VolumeNameCollection() },
                Metadata = new AgentMetadata { AgentId = _agentId }
            };
            var parameters = new VolumeImageBuilderParameters { AgentId = _agentId, AgentDisplayName = "Agent1", Header = header, Repository = repository, TotalCapacity = 1 << 20 };
            using (var builder = Container.Current.Resolve<IVolumeImageBuilderFactory>().CreateVolumeImageBuilder(parameters))
            {
                builder.MarkComplete(builder.Commit(CancellationToken.None));
            }

            return header;
        }
    }
}
