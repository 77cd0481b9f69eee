using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    /// <summary>
    /// Collecting the server logs started.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class CollectServerLogsStartedEvent : EventBase<CollectServerLogsEventDetailsInfo>
    {
    }
}
