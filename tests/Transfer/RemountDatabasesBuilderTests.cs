/*
 * Sets up RemountDatabasesBuilder with one Windows agent and a metadata cache whose forced update
 * throws a TimeoutException, then checks the response. The request targets that agent. The
 * expected warning is the localized cannot-get-metadata text formatted with the agent's display
 * name.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Metadata;
using Replay.Core.Implementation.Rollback;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// The databases to dismount and remount around a restore: a target whose metadata can't be read gives a
    /// warning instead of failing the restore request.
    /// </summary>
    public class RemountDatabasesBuilderTests
    {
        [Fact]
        public void ATargetWhoseMetadataCantBeReadGivesAWarningAndNoDatabases()
        {
            var agentId = Guid.NewGuid();
            var agent = new Fake<IAgent>()
                .Returns("get_Id", agentId)
                .Returns("get_DisplayName", "sql01")
                .Returns("get_AgentType", AgentType.Windows);
            var agents = new AgentsDictionary<IAgent>();
            agents.Add(agent.Object);
            // On runs the lambda for each call, so every forced cache update fails the way an
            // unanswering agent would.
            var cache = new Fake<IMetadataCacheService>().On("ForceAgentMetadataCacheUpdate", _ => { throw new TimeoutException("agent does not answer"); });
            // The agents provider returns a dictionary holding only the fake agent; the third
            // dependency is null.
            var builder = new RemountDatabasesBuilder(new CoreCommonMetadataService(), new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", agents).Object,
                null, cache.Object);

            // The second argument to BuildRemountDatabasesList is null here.
            var response = builder.BuildRemountDatabasesList(new RollbackJobRequest { Target = new RollbackTarget { AgentId = agentId } }, null);

            var warning = Assert.Single(response.RemountDatabaseWarnings);
            Assert.Equal(string.Format(RollbackLocalization.CannotGetAnyMetadataWarning, "sql01"), warning.Message);
            // The timeout does not escape the builder, and no database instances are listed.
            Assert.Empty(response.RemountDatabases.SqlInstances);
        }
    }
}
