/*
 * Declares the warning-level event for a duplicate push install, whose details carry the host
 * name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [Event(EventLevel.Warning)]
    public class PushInstallDuplicateEvent : EventBase<PushInstallDuplicateEventDetailsInfo>
    {
    }
}
