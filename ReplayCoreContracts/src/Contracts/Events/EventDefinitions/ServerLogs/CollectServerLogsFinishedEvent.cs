using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    /// <summary>
    /// The server logs were collected.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class CollectServerLogsFinishedEvent : EventBase<CollectServerLogsEventDetailsInfo>
    {
    }
}
