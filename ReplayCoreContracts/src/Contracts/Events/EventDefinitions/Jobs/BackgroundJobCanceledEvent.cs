using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// A job was canceled.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local | EventScope.Agent)]
    public class BackgroundJobCanceledEvent : EventBase<BackgroundJobEventDetailsInfo>
    {
    }
}
