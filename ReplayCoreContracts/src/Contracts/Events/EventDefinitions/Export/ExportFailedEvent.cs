/*
 * Error-level event for a failed export; the details constructor stores the given message, error,
 * location, agent and job in DetailsInfo.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export failed.
    /// </summary>
    [Event(EventLevel.Error)]
    public class ExportFailedEvent : EventBase<ExportEventErrorDetailsInfo>
    {
        public ExportFailedEvent()
        {
        }

        public ExportFailedEvent(ExportEventErrorDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
