using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report was deleted.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class AutoReportDeletedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
