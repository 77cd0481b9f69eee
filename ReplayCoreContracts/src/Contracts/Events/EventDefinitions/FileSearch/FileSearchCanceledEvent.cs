/*
 * Information-level event for a cancelled file search, carrying FileSearchDetailsInfo.
 */
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.FileSearch
{
    [Event(EventLevel.Information)]
    public class FileSearchCanceledEvent : EventBase<FileSearchDetailsInfo>
    {
    }
}
