/*
 * Warning-level event for a cancelled export; the details constructor stores the given export
 * details in DetailsInfo, the parameterless one sets nothing.
 */
namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export was cancelled.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class ExportCanceledEvent : EventBase<ExportEventDetailsInfo>
    {
        public ExportCanceledEvent()
        {
        }

        public ExportCanceledEvent(ExportEventDetailsInfo details)
        {
            DetailsInfo = details;
        }
    }
}
