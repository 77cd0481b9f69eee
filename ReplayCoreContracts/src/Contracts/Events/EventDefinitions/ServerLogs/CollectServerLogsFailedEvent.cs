using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    /// <summary>
    /// Collecting the server logs failed.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class CollectServerLogsFailedEvent : EventBase<CollectServerLogsEventDetailsInfo>
    {
    }
}
