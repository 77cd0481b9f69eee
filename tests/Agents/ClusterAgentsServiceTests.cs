/*
 * Checks which repository ids are suggested for a protected cluster. The service reaches an
 * in-memory storage through a fake agents service. The cluster and its nodes are fakes that only
 * report an id and a repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Clusters;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Suggesting repositories for a protected cluster: the cluster's own first, then its nodes', each once.
    /// </summary>
    public class ClusterAgentsServiceTests
    {
        private readonly AgentsStorage _storage = new AgentsStorage();

        [Fact]
        public void ClusterRepositoryComesFirstThenTheNodesOnes()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var clusterId = Guid.NewGuid();
            // Three nodes but two repository ids. The first id is also the cluster's own, so it
            // occurs three times in all and must appear once, at the front.
            var nodes = new List<IClusterNodeAgent> { Node(first), Node(second), Node(first) };
            _storage.Add(new Fake<IClusterAgent>()
                .Returns("get_Id", clusterId)
                .Returns("get_Repository", Repository(first))
                .Returns("get_ClusterNodeAgents", nodes)
                .Object);

            // Expected order: the cluster's repository, then the one that only a node uses.
            Assert.Equal(new[] { first, second }, CreateService().GetRecommendedClusterRepositoryIds(clusterId).ToArray());
        }

        [Fact]
        public void UnknownClusterGetsNoSuggestion()
        {
            // An id missing from the storage yields an empty sequence.
            Assert.Empty(CreateService().GetRecommendedClusterRepositoryIds(Guid.NewGuid()));
        }

        private ClusterAgentsService CreateService()
        {
            // Only the AgentsProvider getter is set up, and it returns the shared storage.
            var agentsService = new Fake<IAgentsServiceImplementation>().Returns("get_AgentsProvider", _storage);
            return new ClusterAgentsService(
                agentsService.Object,
                new Fake<IAgentJobsCanceler>().Object,
                new Fake<IAgentFactory>().Object,
                new Fake<IWhiteLabelingService>().Object,
                new Fake<IEventGenerator>().Object);
        }

        private static IClusterNodeAgent Node(Guid repositoryId)
        {
            // Each node gets a new id; only its repository id matters to the tests.
            return new Fake<IClusterNodeAgent>().Returns("get_Id", Guid.NewGuid()).Returns("get_Repository", Repository(repositoryId)).Object;
        }

        private static IRepository Repository(Guid id)
        {
            return new Fake<IRepository>().Returns("get_Id", id).Object;
        }
    }
}
