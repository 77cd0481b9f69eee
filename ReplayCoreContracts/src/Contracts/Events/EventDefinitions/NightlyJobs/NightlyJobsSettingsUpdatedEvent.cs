using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.NightlyJobs
{
    /// <summary>
    /// The nightly jobs settings were changed.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class NightlyJobsSettingsUpdatedEvent : EventBase<EventDetailsInfo>
    {
    }
}
