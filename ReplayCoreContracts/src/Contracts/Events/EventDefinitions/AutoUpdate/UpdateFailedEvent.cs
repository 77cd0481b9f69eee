namespace Replay.Core.Contracts.Events.EventDefinitions.AutoUpdate
{
    /// <summary>
    /// The Core started after an update but does not run the version that was installed.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class UpdateFailedEvent : EventBase<AutoUpdateEventDetailsInfo>
    {
    }
}
