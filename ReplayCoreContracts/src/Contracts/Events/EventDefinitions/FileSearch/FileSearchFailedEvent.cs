/*
 * Error-level event for a failed file search, carrying FileSearchDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.FileSearch
{
    [Event(EventLevel.Error)]
    public class FileSearchFailedEvent : EventBase<FileSearchDetailsInfo>
    {
    }
}
