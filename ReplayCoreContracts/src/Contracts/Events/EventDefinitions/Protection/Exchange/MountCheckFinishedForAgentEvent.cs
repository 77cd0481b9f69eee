/*
 * Declares an information-level event that carries MountabilityCheckJobEventDetailsInfo details
 * and adds no members of its own.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [Event(EventLevel.Information)]
    public class MountCheckFinishedForAgentEvent : EventBase<MountabilityCheckJobEventDetailsInfo>
    {
    }
}
