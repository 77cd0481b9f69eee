using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Contracts.Events.EventDefinitions.Notification
{
    /// <summary>
    /// An alert e-mail could not be delivered to some recipients.
    /// </summary>
    [Event(EventLevel.Warning, Scope = EventScope.Local)]
    public class EmailNotificationForSomeRecipientsFailedEvent : EventBase<EventDetailsInfo>
    {
    }
}
