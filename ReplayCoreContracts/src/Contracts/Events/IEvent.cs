/*
 * The read view of one raised event: id, time, type, details, message, stack trace, alert and
 * dismissal flags, repeat count and Windows event log id.
 */
using System;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Contracts.Events
{
    public interface IEvent
    {
        Guid Id { get; }

        DateTime Timestamp { get; }

        IEventType EventType { get; }

        EventDetailsInfo DetailsInfo { get; }

        string Message { get; }

        string StackTrace { get; }

        bool IsAlert { get; }

        /// <summary>
        /// This is the only settable member.
        /// </summary>
        bool IsToastNotificationEnabled { get; set; }

        bool Dismissed { get; }

        int RepetitionCount { get; }

        WindowsEventLogId WindowsEventId { get; }
    }
}
