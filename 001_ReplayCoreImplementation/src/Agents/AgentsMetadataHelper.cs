/*
 * Picks where agent metadata comes from and which credentials go with the request. For a known
 * agent, a cluster is asked through the node that GetReachableNode returns, and any other agent
 * must be a protected one, whose own client is called with the credentials it has stored. The
 * descriptor overloads serve machines known only by an AgentDescriptor: they use the client passed
 * in, or create one from the descriptor through the factory, together with the descriptor's
 * credentials. Besides the factory, no state is kept between calls.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Threading;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;

    /// <summary>
    /// Reads agent metadata from the agent software with the machine's metadata credentials (an empty
    /// set when none are stored). A cluster has no agent of its own: its metadata is the cluster
    /// metadata read through its first reachable node.
    /// </summary>
    public class AgentsMetadataHelper : IAgentsMetadataHelper
    {
        private readonly IAgentClientFactory _agentClientFactory;

        public AgentsMetadataHelper(IAgentClientFactory agentClientFactory)
        {
            _agentClientFactory = agentClientFactory;
        }

        public AgentMetadata GetMetadata(IAgent clusterAgent, CancellationToken cancellationToken)
        {
            var cluster = clusterAgent as IClusterAgent;
            if (cluster != null)
            {
                // The cluster test comes before the protected-agent cast, so a cluster agent is
                // answered from its node and never reaches GetProtectedAgent; with no reachable
                // node the call throws AgentConnectionException.
                return GetReachableNode(cluster).GetCluster(cancellationToken);
            }

            var protectedAgent = GetProtectedAgent(clusterAgent);
            // ReadMetadataCredentials is called on each read rather than kept in this class.
            return protectedAgent.GetAgentClient().GetCurrentMetadata(protectedAgent.ReadMetadataCredentials(), cancellationToken);
        }

        public AgentSummaryMetadata GetSummaryMetadata(IAgent clusterAgent, CancellationToken cancellationToken)
        {
            var cluster = clusterAgent as IClusterAgent;
            if (cluster != null)
            {
                return GetReachableNode(cluster).GetClusterSummary(cancellationToken);
            }

            var protectedAgent = GetProtectedAgent(clusterAgent);
            return protectedAgent.GetAgentClient().GetCurrentSummaryMetadata(protectedAgent.ReadMetadataCredentials(), cancellationToken);
        }

        /// <summary>
        /// A caller that already holds a client for the machine passes it here to have it reused; a
        /// null client makes GetClient create one for this call only.
        /// </summary>
        public AgentMetadata GetMetadata(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken)
        {
            return GetClient(agentDescriptor, agentClient).GetCurrentMetadata(GetCredentials(agentDescriptor), cancellationToken);
        }

        public AgentSummaryMetadata GetSummaryMetadata(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken)
        {
            return GetClient(agentDescriptor, agentClient).GetCurrentSummaryMetadata(GetCredentials(agentDescriptor), cancellationToken);
        }

        /// <summary>
        /// Asks the node the descriptor names for the cluster's summary; a node that answers is a node
        /// of a cluster the Core can read.
        /// </summary>
        public ClusterSummaryNodesMetadata GetClusterSummaryNodesMetadata(AgentDescriptor agentDescriptor, CancellationToken cancellationToken)
        {
            // Unlike the other descriptor overloads, this one always creates a new client and has
            // no null test on the descriptor before using it.
            var summary = _agentClientFactory.Create(agentDescriptor).GetClusterSummaryMetadata(GetCredentials(agentDescriptor), cancellationToken);
            // The returned object carries nothing from the summary; only whether it is null tells
            // the caller if the node gave a cluster summary.
            return summary == null ? null : new ClusterSummaryNodesMetadata();
        }

        private IAgentClient GetClient(AgentDescriptor agentDescriptor, IAgentClient agentClient)
        {
            if (agentDescriptor == null)
            {
                throw new ArgumentNullException(nameof(agentDescriptor));
            }

            return agentClient ?? _agentClientFactory.Create(agentDescriptor);
        }

        private static MetadataCredentials GetCredentials(AgentDescriptor agentDescriptor)
        {
            // The descriptor is not changed: a missing set is replaced by a new empty one for this
            // call only.
            return agentDescriptor.MetadataCredentials ?? new MetadataCredentials();
        }

        private static IClusterNodeAgent GetReachableNode(IClusterAgent cluster)
        {
            var node = cluster.GetFirstReachableNode();
            if (node == null)
            {
                throw new AgentConnectionException(AgentsLocalization.CannotConnectToAgent);
            }

            return node;
        }

        private static IProtectedAgent GetProtectedAgent(IAgent agent)
        {
            var protectedAgent = agent as IProtectedAgent;
            if (protectedAgent == null)
            {
                // A null agent also lands here, with an empty name in the message, since
                // string.Format writes a null argument as an empty string.
                throw new NotSupportedException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Agent '{0}' has no agent software to read metadata from", agent == null ? null : agent.DisplayName));
            }

            return protectedAgent;
        }
    }
}
