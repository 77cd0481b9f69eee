/*
 * Error-level event carrying RemoteMasterCoreEventDetailsInfo; it declares no members of its own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    [Event(EventLevel.Error)]
    public class IncomingReplicationRequestDeniedEvent : EventBase<RemoteMasterCoreEventDetailsInfo>
    {
    }
}
