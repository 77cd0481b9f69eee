/*
 * Error-level event for a failed export cancellation, carrying a message and server error; the
 * second constructor assigns those details to DetailsInfo.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// Cancelling an export failed.
    /// </summary>
    [Event(EventLevel.Error)]
    public class ExportCancellingFailedEvent : EventBase<ExportEventErrorDetailsInfo>
    {
        public ExportCancellingFailedEvent()
        {
        }

        public ExportCancellingFailedEvent(ExportEventErrorDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
