using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.NightlyJobs
{
    /// <summary>
    /// A nightly job could not be configured.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local | EventScope.Agent)]
    public class NightlyJobConfigurationSetupFailedEvent : EventBase<NightlyJobConfigurationSetupDetailsInfo>
    {
    }
}
