namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The build of a boot CD was cancelled.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local)]
    public class BootCdCancelledEvent : EventBase<BootCdEventDetailsInfo>
    {
    }
}
