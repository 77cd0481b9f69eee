namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The deletion of a boot CD build's temporary files was cancelled.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local)]
    public class DeleteBootCdTemporaryFilesCanceledEvent : EventBase<DeleteBootCdTemporaryFilesEventDetailsInfo>
    {
    }
}
