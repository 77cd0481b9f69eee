/*
 * Warning-level event for a failed child job of a file search.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.FileSearch
{
    [Event(EventLevel.Warning)]
    public class FileSearchChildJobFailedEvent : EventBase<FileSearchDetailsInfo>
    {
    }
}
