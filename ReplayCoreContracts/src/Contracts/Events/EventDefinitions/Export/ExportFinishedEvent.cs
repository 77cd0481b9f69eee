/*
 * Information-level event for a finished export; the second constructor stores prepared export
 * details in DetailsInfo, the first sets nothing.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export finished.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ExportFinishedEvent : EventBase<ExportEventDetailsInfo>
    {
        public ExportFinishedEvent()
        {
        }

        public ExportFinishedEvent(ExportEventDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
