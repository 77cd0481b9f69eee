/*
 * An information-level event for a canceled core restore, with archive details.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Archive
{
    [Event(EventLevel.Information)]
    public class CoreRestoreCanceledEvent : EventBase<ArchiveEventDetailsInfo>
    {
    }
}
