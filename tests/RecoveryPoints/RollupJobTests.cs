/*
 * Tests the rollup job with a faked agent whose repository type is set per case. CreateJob adds
 * the agent's Id to the request and serves the agent from the dictionary. With a null agent,
 * CreateJob leaves both the request and the dictionary empty. Run invokes the non-public
 * JobActionInternal property's Action through reflection after Initialize.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RollupJobTests
    {
        private static RollupJob CreateJob(IAgent agent)
        {
            var request = new RollupJobRequest();
            var agents = new Fake<IAgentsDictionary<IAgent>>();
            // A null agent leaves AgentIds empty and the dictionary without any item answer.
            if (agent != null)
            {
                request.AgentIds.Add(agent.Id);
                agents.On("get_Item", _ => agent);
            }

            return new RollupJob(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory(),
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", agents.Object).Object,
            };
        }

        private static IAgent Agent(RepositoryType repositoryType)
        {
            var repository = new Fake<IRepository>().Returns("get_RepositoryType", repositoryType).Object;
            return new Fake<IAgent>()
                .Returns("get_Id", Guid.NewGuid())
                .Returns("get_DisplayName", "machine-1")
                .Returns("get_Repository", repository)
                .Object;
        }

        private static void Run(RollupJob job)
        {
            var action = (Action)typeof(RollupJob)
                .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        /// <summary>
        /// Both O3E kinds are expected not to be cancelable, and Dvm is expected to be cancelable.
        /// </summary>
        [Theory]
        [InlineData(RepositoryType.O3E, false)]
        [InlineData(RepositoryType.O3EPhantom, false)]
        [InlineData(RepositoryType.Dvm, true)]
        public void OnlyARollupOnAnO3ERepositoryCanNotBeCanceled(RepositoryType repositoryType, bool cancelable)
        {
            var job = CreateJob(Agent(repositoryType));

            // Initialize runs before IsCancelable and Summary are read. Summary must then contain
            // the agent's display name.
            job.Initialize();

            Assert.Equal(cancelable, job.IsCancelable);
            Assert.Contains("machine-1", job.Summary);
        }

        [Fact]
        public void ARollupWithoutAMachineEndsWithNothingToDo()
        {
            var job = CreateJob(null);
            job.Initialize();

            Run(job);

            // With no agent IDs, the action must finish without throwing and without starting any
            // child job.
            Assert.Empty(job.ChildJobs);
        }
    }
}
