using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// A job was queued.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local | EventScope.Agent)]
    public class BackgroundJobQueuedEvent : EventBase<BackgroundJobEventDetailsInfo>
    {
    }
}
