using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report was paused.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class AutoReportPausedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
