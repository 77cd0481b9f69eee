/*
 * Warning-level event carrying AgentReplicationEventDetailsInfo; it declares no members of its
 * own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration
{
    [Event(EventLevel.Warning)]
    public class AgentReplicationPendingFailoverSlaveCoreEvent : EventBase<AgentReplicationEventDetailsInfo>
    {
    }
}
