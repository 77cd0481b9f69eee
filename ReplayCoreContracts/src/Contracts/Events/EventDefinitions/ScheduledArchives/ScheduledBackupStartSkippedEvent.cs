/*
 * A Warning-level event type with the same details type as the start-failed event. Its class body
 * adds nothing to EventBase.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [Event(EventLevel.Warning)]
    public class ScheduledBackupStartSkippedEvent : EventBase<ScheduledArchiveStartFailedEventDetailsInfo>
    {
    }
}
