/*
 * An error-level event for a failed core restore, with archive details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Archive
{
    [Event(EventLevel.Error)]
    public class CoreRestoreFailedEvent : EventBase<ArchiveEventDetailsInfo>
    {
    }
}
