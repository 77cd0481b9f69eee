using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// A job started.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local | EventScope.Agent)]
    public class BackgroundJobStartedEvent : EventBase<BackgroundJobEventDetailsInfo>
    {
    }
}
