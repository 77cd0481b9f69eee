/*
 * Builds a concrete event from an event type's registered class: it creates the instance, gives it
 * a fresh id, the current UTC time, the details and the stack trace as text, and then has the
 * template builder render its message.
 */
using System;
using System.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Implementation.Events {
    public class EventFactory : IEventFactory {
        private readonly ITemplatedMessagesBuilder _templatedMessagesBuilder;

        public EventFactory(ITemplatedMessagesBuilder templatedMessagesBuilder) {
            _templatedMessagesBuilder = templatedMessagesBuilder;
        }

        public IEvent Create(IEventType eventType, EventDetailsInfo details, StackTrace stackTrace) {
            // The event class needs a public parameterless constructor and must derive from
            // EventBase, or the lookup yields null or the cast throws.
            var result = (EventBase)eventType.EventClassType.GetConstructor(new Type[0]).Invoke(new object[0]);
            result.Id = Guid.NewGuid();
            result.Timestamp = DateTime.UtcNow;
            result.EventType = eventType;
            result.DetailsInfo = details;
            result.StackTrace = stackTrace.ToString();
            result.IsAlert = CheckEventIsAlert();
            // This runs last so the template builder sees the fully populated event.
            result.Message = _templatedMessagesBuilder.BuildEventMessage(result, result.EventType.EventMessageTemplate);
            return result;
        }

        /// <summary>
        /// Every created event is marked as an alert.
        /// </summary>
        private static bool CheckEventIsAlert() {
            return true;
        }
    }
}
