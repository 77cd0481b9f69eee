/*
 * Information-level event for a queued export, built either empty or with its export details
 * assigned to DetailsInfo.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export was queued.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ExportQueuedEvent : EventBase<ExportEventDetailsInfo>
    {
        public ExportQueuedEvent()
        {
        }

        public ExportQueuedEvent(ExportEventDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
