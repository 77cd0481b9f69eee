/*
 * The abstract base of event classes, holding the data every event carries: id, time, type,
 * details, message, stack trace, and alert, toast, dismissal and repetition state. WindowsEventId
 * turns the level of the event's type into the id written to the Windows event log.
 */
using System;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// The base of every event class; the event factory fills it.
    /// </summary>
    public abstract class EventBase : IEvent
    {
        public Guid Id { get; set; }

        public DateTime Timestamp { get; set; }

        public IEventType EventType { get; set; }

        public EventDetailsInfo DetailsInfo { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public bool IsAlert { get; set; }

        public bool IsToastNotificationEnabled { get; set; }

        public bool Dismissed { get; set; }

        public int RepetitionCount { get; set; }

        /// <summary>
        /// The id written to the Windows event log, by the level of the event.
        /// </summary>
        public virtual WindowsEventLogId WindowsEventId
        {
            get
            {
                // An event with no type set gets the default id instead of throwing on the null.
                if (EventType == null)
                {
                    return WindowsEventLogId.DefaultEventId;
                }
                // Each of the four levels maps to its own id; for example, Warning gives
                // WarningEventId. Any other level value falls through to the default id.
                switch (EventType.EventLevel)
                {
                    case EventLevel.Information:
                        return WindowsEventLogId.InformationEventId;
                    case EventLevel.Warning:
                        return WindowsEventLogId.WarningEventId;
                    case EventLevel.Error:
                        return WindowsEventLogId.ErrorEventId;
                    case EventLevel.Critical:
                        return WindowsEventLogId.CriticalEventId;
                    default:
                        return WindowsEventLogId.DefaultEventId;
                }
            }
        }
    }
}
