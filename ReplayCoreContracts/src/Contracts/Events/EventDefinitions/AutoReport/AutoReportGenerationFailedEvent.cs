using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report could not be built.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class AutoReportGenerationFailedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
