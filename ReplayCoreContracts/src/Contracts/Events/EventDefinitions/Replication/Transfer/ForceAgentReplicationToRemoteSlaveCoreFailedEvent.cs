/*
 * Error-level event type carrying OutgoingAgentReplicationEventDetailsInfo, so its details name
 * the target Core by id.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    [Event(EventLevel.Error)]
    public class ForceAgentReplicationToRemoteSlaveCoreFailedEvent : EventBase<OutgoingAgentReplicationEventDetailsInfo>
    {
    }
}
