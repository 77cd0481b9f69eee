using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Jobs
{
    /// <summary>
    /// A job completed.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local | EventScope.Agent)]
    public class BackgroundJobCompletedEvent : EventBase<BackgroundJobEventDetailsInfo>
    {
    }
}
