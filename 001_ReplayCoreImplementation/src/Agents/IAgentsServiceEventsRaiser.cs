/*
 * Declares callbacks for raising agent lifecycle events from the agents service implementation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace Replay.Core.Implementation.Agents
{
    using Replay.Core.Contracts.Agents;

    /// <summary>
    /// Events raiser interface for IAgentsServiceImplementation
    /// </summary>
    public interface IAgentsServiceEventsRaiser
    {
        /// <summary>
        /// Added and converted notifications take the agent itself, while deleting, deleted and
        /// loaded take event arguments.
        /// </summary>
        void OnAgentAdded(Contracts.Agents.IAgent agent);

        void OnAgentConverted(Contracts.Agents.IAgent agent);

        void OnAgentDeleting(AgentEventArgs args);

        void OnAgentDeleted(AgentEventArgs args);

        void OnAgentLoaded(AgentEventArgs args);
    }
}
