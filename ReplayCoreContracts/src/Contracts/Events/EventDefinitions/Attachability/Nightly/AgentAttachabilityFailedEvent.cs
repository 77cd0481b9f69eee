/*
 * An error-level event for a failed attachability check of one agent, with agent attachability
 * details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.Nightly
{
    [Event(EventLevel.Error)]
    public class AgentAttachabilityFailedEvent : EventBase<AgentAttachabilityEventDetailsInfo>
    {
    }
}
