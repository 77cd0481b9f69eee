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
    }
}
