using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Notification
{
    /// <summary>
    /// An alert e-mail could not be sent.
    /// </summary>
    [Event(EventLevel.Error, Scope = EventScope.Local)]
    public class EmailNotificationFailedDueToSystemIssuesEvent : EventBase<EventDetailsInfo>
    {
    }
}
