/*
 * An information-level event for a started attachability check of one agent, with agent
 * attachability details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    [Event(EventLevel.Information)]
    public class AgentAttachabilityStartedEvent : EventBase<AgentAttachabilityEventDetailsInfo>
    {
    }
}
