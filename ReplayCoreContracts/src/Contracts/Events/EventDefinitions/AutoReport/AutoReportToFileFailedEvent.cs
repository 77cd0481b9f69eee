using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report could not be stored as a file.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class AutoReportToFileFailedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
