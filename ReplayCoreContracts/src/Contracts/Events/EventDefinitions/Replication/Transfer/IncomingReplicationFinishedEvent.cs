/*
 * Information-level event sharing the incoming replication details, which identify the source Core
 * by id.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer
{
    [Event(EventLevel.Information)]
    public class IncomingReplicationFinishedEvent : EventBase<IncomingAgentReplicationEventDetailsInfo>
    {
    }
}
