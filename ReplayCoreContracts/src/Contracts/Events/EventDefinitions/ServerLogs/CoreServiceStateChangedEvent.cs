using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.ServerLogs
{
    /// <summary>
    /// The core service is restarting or stopping.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local)]
    public class CoreServiceStateChangedEvent : EventBase<CoreServiceStateDetailsInfo>
    {
    }
}
