/*
 * Error-level event carrying OutgoingAgentReplicationEventDetailsInfo, a type reached through the
 * imported Transfer namespace; it adds no members.
 */
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication
{
    [Event(EventLevel.Error)]
    public class OutgoingReplicationFailedEvent : EventBase<OutgoingAgentReplicationEventDetailsInfo>
    {
    }
}
