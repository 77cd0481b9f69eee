/*
 * An Error-level event type whose details are ScheduledArchiveStartFailedEventDetailsInfo. Its
 * class body adds nothing to EventBase.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [Event(EventLevel.Error)]
    public class ScheduledBackupStartFailedEvent : EventBase<ScheduledArchiveStartFailedEventDetailsInfo>
    {
    }
}
