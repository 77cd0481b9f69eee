/*
 * Declares batch pause and resume notifications for agent protection, exposed as events.
 */
using System;

namespace Replay.Core.Implementation.Agents
{
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Transfer;

    public interface IBatchProtectionPauseManager
    {
        event EventHandler<AgentsEventArgs> AgentsProtectionPaused;
        event EventHandler<AgentsEventArgs> AgentsProtectionResumed;

        /// <summary>
        /// Pausing takes a full request, whereas resuming takes only a collection of agent ids.
        /// </summary>
        void BatchAgentsProtectionPaused(BatchAgentsProtectionChangedRequest request);

        void BatchAgentsProtectionResumed(AgentIdsStringCollection agentIds);
    }
}
