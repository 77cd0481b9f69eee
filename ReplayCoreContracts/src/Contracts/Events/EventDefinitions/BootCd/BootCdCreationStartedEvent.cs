namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The build of a boot CD started.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class BootCdCreationStartedEvent : EventBase<BootCdEventDetailsInfo>
    {
    }
}
