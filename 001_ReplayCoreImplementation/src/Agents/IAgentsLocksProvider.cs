/*
 * Returns an object to lock on for a given agent id.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;

    public interface IAgentsLocksProvider
    {
        object GetAgentLockObject(Guid agentId);
    }
}
