/*
 * Declares the internal contract of the agents service. It extends the public agents service and
 * the host service contract, and it is disposable. It exposes its job canceler and event raiser
 * alongside operations that change, add, remove, rebuild and convert agents.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Collections.Generic;
    using Replay.Core.Contracts.Agents;
    using Replay.ServiceHost.Contracts.Services;

    public interface IAgentsServiceImplementation : IAgentsService, IService, IDisposable
    {
        IAgentJobsCanceler JobsCanceler { get; }

        IAgentsServiceEventsRaiser AgentsServiceEventsRaiser { get; }

        void ChangeAgentDescriptor(Guid agentId, AgentDescriptor agentDescriptor);

        /// <summary>
        /// Tags arrive as a single string, not as a collection.
        /// </summary>
        void ChangeAgentTags(IAgent agent, string tags);

        void AddAgents(ICollection<IAgent> agentsCollection);

        // Removes only one agent
        void Remove(IAgent agent);

        Guid GetRealRepositoryId(Guid agentId, Guid repositoryId);

        void RebuildProtectedAgentsClients();

        void ConvertFailoverToProtected(IFailoverAgent failoverAgent);

        void RemoveRecoveryPointsOnlyAgentConfig(Guid agentId);
    }
}
