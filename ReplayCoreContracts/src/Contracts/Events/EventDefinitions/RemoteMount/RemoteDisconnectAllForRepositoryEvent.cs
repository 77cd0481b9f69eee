/*
 * Information-level event carrying RemoteMountEventDetailsInfo; it adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.RemoteMount
{
    [Event(EventLevel.Information)]
    public class RemoteDisconnectAllForRepositoryEvent : EventBase<RemoteMountEventDetailsInfo>
    {
    }
}
