/*
 * Builds one image for a new machine id in a new repository, then runs two maintenance jobs that
 * refresh the recovery points cache. After each job it checks that the agents provider still lists
 * the machine.
 */
using System;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The machines that the started Core knows only by their recovery points in a repository.
    /// </summary>
    public class RecoveryPointsOnlyAgentsTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void AMachineKnownOnlyByItsRecoveryPointsStaysListedThroughRefreshingMaintenances()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId);

                // A second round checks that the machine also survives a refresh that starts from
                // a cache that already lists it.
                for (var refresh = 1; refresh <= 2; refresh++)
                {
                    DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });

                    Assert.True(Container.Current.Resolve<IAgentsProvider>().AllAgents.ContainsKey(_agentId), "after refresh " + refresh);
                }
            });
        }
    }
}
