/*
 * Information-level event carrying RemoteSlaveCoreEventDetailsInfo; it adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing
{
    [Event(EventLevel.Information)]
    public class DeleteRemoteSlaveCoreEvent : EventBase<RemoteSlaveCoreEventDetailsInfo>
    {
    }
}
