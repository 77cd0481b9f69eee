using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report was sent by e-mail.
    /// </summary>
    [Event(EventLevel.Information, Scope = EventScope.Local)]
    public class AutoReportToEmailSucceededEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
