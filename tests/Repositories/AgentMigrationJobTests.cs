/*
 * Tests that AgentMigrationJob fails with InvalidOperationException naming the target repository
 * when that repository cannot be found, and deletes the stored migration progress. A fake register
 * returns a progress record for the machine and logs its deletions in order. The O3E repository
 * dictionary throws KeyNotFoundException on every lookup. The recovery points provider returns no
 * volume images. The job is initialized, and then its non-public JobActionInternal property is
 * read by reflection and invoked as an Action.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// Migrating a machine's recovery points to another repository: a migration that can't start is undone, its
    /// progress record dropped.
    /// </summary>
    public class AgentMigrationJobTests
    {
        [Fact]
        public void AMigrationToARepositoryThatIsGoneFailsAndDropsItsProgress()
        {
            var agentId = Guid.NewGuid();
            var progress = new AgentMigrationProgressInfo
            {
                AgentId = agentId,
                AgentDisplayName = "machine-1",
                OriginRepositoryId = Guid.NewGuid(),
                TargetRepositoryId = Guid.NewGuid(),
            };
            var calls = new List<string>();
            // Both delete calls log their first argument, so the test can check both the agent id
            // and the order of deletion.
            var register = new Fake<IAgentMigrationRegisterInternal>()
                .Returns("ReadAgentMigrationProgress", progress)
                .On("DeleteAgentMigrationProgress", args => { calls.Add("delete progress " + args[0]); return null; })
                .On("DeleteVolumeImagesProgressInfo", args => { calls.Add("delete images progress " + args[0]); return null; });
            // Every indexer lookup throws KeyNotFoundException, so no repository id resolves.
            var phantomRepositories = new Fake<IRepositoriesDictionary<IO3ERepository>>()
                .On("get_Item", args => { throw new KeyNotFoundException(); });
            // The request's single agent id is the one the progress record carries.
            var request = new AgentMigrationJobRequest { MigrationConfiguration = new MigrationConfiguration() };
            request.AgentIds.Add(agentId);
            var job = new AgentMigrationJob(request)
            {
                AgentMigrationRegister = register.Object,
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Returns("get_O3EPhantomRepositories", phantomRepositories.Object).Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>()
                    .Returns("FindVolumeImages", new IVolumeImage[0])
                    .Returns("FindDuplicatedVolumeImages", new IVolumeImage[0]).Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();

            // The property's getter yields the work as an Action; invoking that delegate directly
            // lets Assert.Throws see the job's exception without reflection wrapping it.
            var action = (Action)typeof(AgentMigrationJob)
                .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(job);
            var error = Assert.Throws<InvalidOperationException>(action);

            // The message must include the id of the repository that could not be found.
            Assert.Contains(progress.TargetRepositoryId.ToString(), error.Message);
            // The migration progress is deleted first, then the volume image progress, each for
            // this agent.
            Assert.Equal(new[] { "delete progress " + agentId, "delete images progress " + agentId }, calls);
        }
    }
}
