/*
 * Fetches full or summary metadata for an agent, either from the agent object or from a descriptor
 * plus a client. It also fetches summary metadata for cluster nodes. Every call takes a
 * cancellation token so that a slow fetch can be abandoned.
 */
namespace Replay.Core.Implementation.Agents
{
    using System.Threading;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Contracts.Agents;

    public interface IAgentsMetadataHelper
    {
        AgentMetadata GetMetadata(IAgent clusterAgent, CancellationToken cancellationToken);

        AgentSummaryMetadata GetSummaryMetadata(IAgent clusterAgent, CancellationToken cancellationToken);

        AgentMetadata GetMetadata(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken);

        AgentSummaryMetadata GetSummaryMetadata(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken);

        ClusterSummaryNodesMetadata GetClusterSummaryNodesMetadata(AgentDescriptor agentDescriptor, CancellationToken cancellationToken);
    }
}
