/*
 * A warning-level event for a skipped database attachability check, with the names, the agent and
 * the reason.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Attachability.RecoveryPoint
{
    [Event(EventLevel.Warning)]
    public class DatabaseAttachabilitySkippedEvent : EventBase<DatabaseAttachabilitySkippedEventDetailsInfo>
    {
    }
}
