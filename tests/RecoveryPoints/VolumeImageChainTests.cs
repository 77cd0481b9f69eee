/*
 * Builds a base image and an incremental on it for one agent. One test deletes the base's recovery
 * point and expects the agent to have no recovery points left. The other test cuts the base's
 * in-memory link to the incremental and expects a catalog refresh to restore the link to the same
 * object.
 */
using System;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Chains of a base image and its incrementals, built through the started Core into a DVM repository.
    /// </summary>
    public class VolumeImageChainTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void DeletingABaseImageWithItsChainDeletesItsIncrementals()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // The base is timestamped an hour back, and the incremental is built on it.
                var baseImage = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddHours(-1));
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, baseImage);

                var job = DvmRepositoryCreationTests.RunJob(new DeleteRecoveryPointsJobRequest { RecoveryPointId = baseImage.RecoveryPointId, AgentIds = new AgentIdsCollection { _agentId } });

                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Empty(Container.Current.Resolve<IRecoveryPointsProvider>().QueryRecoveryPoints(_agentId));
            });
        }

        [Fact]
        public void ARefreshRelinksTheImagesTheCatalogHolds()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var baseImage = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddHours(-1));
                // Clearing the base's NextImagesList removes only the in-memory link. The
                // incremental itself stays in the repository.
                var incremental = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, baseImage);
                ((IVolumeImageInternal)baseImage).NextImagesList.Clear();

                // The maintain job with RefreshRecoveryPointsCache is what must rebuild the link
                // from the catalog.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });

                // Assert.Same requires the refresh to relink the existing incremental object, not
                // a new copy of it.
                Assert.Same(incremental, Assert.Single(baseImage.NextImages));
            });
        }
    }
}
