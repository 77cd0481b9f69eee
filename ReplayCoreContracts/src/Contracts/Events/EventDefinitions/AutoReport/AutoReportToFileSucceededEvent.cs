using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report was stored as a file.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class AutoReportToFileSucceededEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
