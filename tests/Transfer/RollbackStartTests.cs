/*
 * Runs inside StartedCore, resolving the real recovery point storage, agent storage and rollback
 * service from Container.Current. A fake volume image of a source agent is stored, and a different
 * protected agent is registered as the restore target. The request's recovery point id is built
 * from the image's repository, agent and creation time. After StartRollback, the request's
 * AgentIds must hold the source agent alone, not the target.
 */
using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A restore started in the Core is the job of the machine whose recovery point it restores (the restore job and its
    /// helper read that machine from the job's agents).
    /// </summary>
    public class RollbackStartTests
    {
        [Fact]
        public void ARestoreStartedInTheCoreNamesTheMachineOfItsRecoveryPoint()
        {
            StartedCore.Run(() =>
            {
                var sourceId = Guid.NewGuid();
                var targetId = Guid.NewGuid();
                var repositoryId = Guid.NewGuid();
                // The same fixed UTC time feeds the image's created timestamp and
                // MakeRecoveryPointId below, so both describe one recovery point.
                var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                // The image fake also answers association, header, repository info and GetInfo
                // with empty objects, so those reads get non-null values.
                Container.Current.Resolve<IRecoveryPointsStorage>().AddVolumeImage(new Fake<IVolumeImageInternal>().Returns("get_Id", "image1")
                    .Returns("get_AgentId", sourceId).Returns("get_RepositoryId", repositoryId).Returns("get_UtcCreatedTimestamp", time)
                    .Returns("get_AgentAssociation", new AgentAssociation()).Returns("get_Header", new VolumeImageHeader()).Returns("get_RepositoryInfo", new RepositorySummaryInfo())
                    .Returns("GetInfo", new VolumeImageInfo { Header = new VolumeImageHeader() }).Object, false);
                Container.Current.Resolve<IAgentsStorage>().Add(new Fake<IProtectedAgent>().Returns("get_Id", targetId).Returns("get_DisplayName", "target01").Object);
                var request = new RollbackJobRequest
                {
                    RecoveryPointId = RecoveryPoint.MakeRecoveryPointId(repositoryId, sourceId, time),
                    Target = new RollbackTarget { Type = RollbackTargetType.Machine, AgentId = targetId }
                };

                // StartRollback works on the request object passed in, and the assertion reads
                // AgentIds from that same object.
                Container.Current.Resolve<IRollbackService>().StartRollback(request);

                Assert.Equal(sourceId, Assert.Single(request.AgentIds));
            });
        }
    }
}
