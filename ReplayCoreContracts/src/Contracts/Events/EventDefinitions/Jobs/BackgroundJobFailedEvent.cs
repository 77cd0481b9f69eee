using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// A job failed.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local | EventScope.Agent)]
    public class BackgroundJobFailedEvent : EventBase<BackgroundJobEventDetailsInfo>
    {
    }
}
