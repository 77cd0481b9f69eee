/*
 * Information-level event whose details carry a job name and a list of scheduled archive ids.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives
{
    [Event(EventLevel.Information)]
    public class ScheduledArchivesAddedEvent : EventBase<ScheduledArchiveEventDetailsInfo>
    {
    }
}
