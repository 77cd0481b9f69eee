namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    /// <summary>
    /// The temporary files of a boot CD build were deleted.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class DeleteBootCdTemporaryFilesCompletedEvent : EventBase<DeleteBootCdTemporaryFilesEventDetailsInfo>
    {
    }
}
