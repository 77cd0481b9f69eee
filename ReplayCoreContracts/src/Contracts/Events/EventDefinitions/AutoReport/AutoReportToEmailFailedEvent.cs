using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// A scheduled report could not be sent by e-mail.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class AutoReportToEmailFailedEvent : EventBase<AutoReportEventDetailsInfo>
    {
    }
}
