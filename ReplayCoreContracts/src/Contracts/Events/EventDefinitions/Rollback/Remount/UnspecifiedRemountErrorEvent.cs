/*
 * Error-level event whose details carry a free-text error message with the machine and job ids.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount
{
    [Event(EventLevel.Error)]
    public class UnspecifiedRemountErrorEvent : EventBase<UnspecifiedRemountErrorEventDetailsInfo>
    {
    }
}
