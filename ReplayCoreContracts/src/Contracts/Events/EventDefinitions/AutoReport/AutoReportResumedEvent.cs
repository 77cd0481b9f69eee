using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report was resumed.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class AutoReportResumedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
