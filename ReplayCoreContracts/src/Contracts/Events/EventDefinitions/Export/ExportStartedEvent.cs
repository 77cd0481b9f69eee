/*
 * Information-level event for a started export, built either empty or with its export details
 * stored in DetailsInfo.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export started.
    /// </summary>
    [Event(EventLevel.Information)]
    public class ExportStartedEvent : EventBase<ExportEventDetailsInfo>
    {
        public ExportStartedEvent()
        {
        }

        public ExportStartedEvent(ExportEventDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
