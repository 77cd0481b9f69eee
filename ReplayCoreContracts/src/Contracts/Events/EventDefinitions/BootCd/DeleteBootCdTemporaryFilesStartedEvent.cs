namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The deletion of a boot CD build's temporary files started.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class DeleteBootCdTemporaryFilesStartedEvent : EventBase<DeleteBootCdTemporaryFilesEventDetailsInfo>
    {
    }
}
