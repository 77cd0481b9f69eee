/*
 * Information-level event carrying AgentReplicationEventDetailsInfo; it declares no members of its
 * own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration
{
    [Event(EventLevel.Information)]
    public class AgentReplicationFailbackSlaveCoreEvent : EventBase<AgentReplicationEventDetailsInfo>
    {
    }
}
