/*
 * Declares the information-level event for a push install that succeeded.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [Event(EventLevel.Information)]
    public class PushInstallSucceededEvent : EventBase<PushInstallSucceededEventDetailsInfo>
    {
    }
}
