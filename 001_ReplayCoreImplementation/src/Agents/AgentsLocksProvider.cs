/*
 * Hands out one lock object per agent id, creates it on first request and reuses it afterwards, so
 * callers locking on the same id share it.
 */
using System;
using System.Collections.Concurrent;

namespace Replay.Core.Implementation.Agents
{
    public class AgentsLocksProvider : IAgentsLocksProvider
    {
        private readonly ConcurrentDictionary<Guid, object> _agentLockObjects;

        public AgentsLocksProvider()
        {
            _agentLockObjects = new ConcurrentDictionary<Guid, object>();
        }

        public object GetAgentLockObject(Guid agentId)
        {
            // Under a race the factory may run more than once, but every caller gets the single
            // stored object.
            return _agentLockObjects.GetOrAdd(agentId, guid => new object());
        }
    }
}
