using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    /// <summary>
    /// Collecting the server logs was canceled.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local)]
    public class CollectServerLogsCanceledEvent : EventBase<CollectServerLogsEventDetailsInfo>
    {
    }
}
