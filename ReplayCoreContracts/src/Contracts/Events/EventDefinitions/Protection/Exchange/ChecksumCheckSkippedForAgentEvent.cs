/*
 * Declares a warning-level event that carries ChecksumCheckEventDetailsInfo details, not
 * per-database details, and adds no members.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [Event(EventLevel.Warning)]
    public class ChecksumCheckSkippedForAgentEvent : EventBase<ChecksumCheckEventDetailsInfo>
    {
    }
}
