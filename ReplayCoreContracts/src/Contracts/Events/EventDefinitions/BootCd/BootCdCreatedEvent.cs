namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// A boot CD was built.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class BootCdCreatedEvent : EventBase<BootCdEventDetailsInfo>
    {
    }
}
