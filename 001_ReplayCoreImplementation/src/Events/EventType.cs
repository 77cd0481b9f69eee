/*
 * Mutable description of one event type: every property is readable and writable, and it only
 * stores values, with no behaviour of its own.
 */
namespace Replay.Core.Implementation.Events
{
    using System;

    using Replay.Core.Contracts.Events;

    public class EventType : IEventType
    {
        public string EventMessageTemplate { get; set; }

        public IEventKind EventKind { get; set; }

        public EventLevel EventLevel { get; set; }

        /// <summary>
        /// Its ToString() text is what AlertsNotifierBase matches against enabled event names.
        /// </summary>
        public Type EventClassType { get; set; }

        public Type EventDetailsInfoType { get; set; }

        public EventScope EventScope { get; set; }

        public string Description { get; set; }

        public bool IsEnabledByDefault { get; set; }

        public bool IsPersistent { get; set; }

        public IEventType ParentEventType { get; set; }
    }
}
