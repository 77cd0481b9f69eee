using System;

namespace Replay.Core.Implementation.Agents
{

    /// <summary>
    /// Interface for agent not found exception
    /// </summary>
    public interface IAgentNotFoundExceptionFactory
    {
        /// <summary>
        /// Creates agent not found exception for agent of given type.
        /// </summary>
        /// <typeparam name="TAgent">Agent type.</typeparam>
        /// <param name="agentId">Agent id.</param>
        /// <param name="innerException">Inner exception.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "only type needed")]
        Replay.Core.Contracts.Agents.AgentNotFoundException CreateAgentNotFoundException<TAgent>(Guid agentId, Exception innerException = null)
            where TAgent : class, Replay.Core.Contracts.Agents.IAgent;

        /// <summary>
        /// Creates agent not found exception for agent, whose DeletetedAgentInfo was not found.
        /// </summary>
        /// <param name="agentId">Agent id.</param>
        /// <param name="innerException">Inner exception.</param>
        /// <returns></returns>
        Replay.Core.Contracts.Agents.AgentNotFoundException CreateDeletedAgentInfoNotFoundException(Guid agentId, Exception innerException = null);
    }
}
