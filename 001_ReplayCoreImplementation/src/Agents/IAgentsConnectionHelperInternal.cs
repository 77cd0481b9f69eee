/*
 * Declares the internal pairing operations layered on the public connection helper: checking
 * whether an agent is paired, establishing a pairing and removing one.
 */
using System.Threading;

namespace Replay.Core.Implementation.Agents
{
    using Replay.Core.Contracts.Agents;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.O3E.Phantom.Contracts;

    /// <summary>
    /// AgentsConnectionHelper interface - internal part
    /// </summary>
    public interface IAgentsConnectionHelperInternal : IAgentsConnectionHelper
    {
        /// <summary>
        /// The two overloads check pairing from either a live agent client or already obtained
        /// summary metadata, and both accept a cancellation token.
        /// </summary>
        AgentPairingCheckResult CheckAgentPairing(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken);
        AgentPairingCheckResult CheckAgentPairing(AgentDescriptor agentDescriptor, AgentSummaryMetadata agentSummaryMetadata, CancellationToken cancellationToken);
        AgentPairingResponse EstablishPairing(AgentDescriptor agentDescriptor, IAgentClient agentClient, CancellationToken cancellationToken, O3ECredentials credentials = null);
        void RemovePairing(IProtectedAgent protectedAgent);
    }
}
