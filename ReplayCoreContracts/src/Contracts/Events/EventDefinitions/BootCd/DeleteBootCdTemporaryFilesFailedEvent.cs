namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The temporary files of a boot CD build could not be deleted.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class DeleteBootCdTemporaryFilesFailedEvent : EventBase<DeleteBootCdTemporaryFilesEventDetailsInfo>
    {
    }
}
