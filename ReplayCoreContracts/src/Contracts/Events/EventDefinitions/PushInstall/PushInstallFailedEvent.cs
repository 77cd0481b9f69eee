/*
 * Declares the error-level event for a failed push install, whose details carry the host name.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [Event(EventLevel.Error)]
    public class PushInstallFailedEvent : EventBase<PushInstallFailedEventDetailsInfo>
    {
    }
}
