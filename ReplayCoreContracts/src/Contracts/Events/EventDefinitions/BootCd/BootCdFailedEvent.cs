namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The build of a boot CD failed.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class BootCdFailedEvent : EventBase<BootCdEventDetailsInfo>
    {
    }
}
