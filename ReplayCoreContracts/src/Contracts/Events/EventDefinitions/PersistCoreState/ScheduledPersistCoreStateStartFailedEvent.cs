namespace Replay.Core.Contracts.Events.EventDefinitions.PersistCoreState
{
    /// <summary>
    /// The scheduled job that saves the Core state could not be started.
    /// </summary>
    [Event(EventLevel.Error)]
    public class ScheduledPersistCoreStateStartFailedEvent : EventBase<ScheduledPersistCoreStateStartFailedEventDetailsInfo>
    {
    }
}
