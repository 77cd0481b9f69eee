/*
 * Raises events on behalf of callers by capturing the current stack trace, finding the registered
 * event type whose class matches the requested one, having the factory build the event and adding
 * it to the events service. Any failure in that chain is logged and swallowed, so raising an event
 * never throws back into the caller and no event is stored when it fails.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Events
{
    [DependsOnService(typeof(ITemplatedMessagesBuilder))]
    public class EventGenerator : BaseService, IEventGenerator {
        private readonly IEventFactory _eventFactory;
        private readonly IEventsServiceInternal _eventsService;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        
        public EventGenerator(IEventFactory eventFactory, IEventsServiceInternal eventsService) {
            _eventFactory = eventFactory;
            _eventsService = eventsService;
        }

        [SuppressMessage("Microsoft.Design", "CA1004:\u200BGenericMethodsShouldProvideTypeParameter", Justification = "It's ok")]
        public void GenerateEvent<TEvent, TEventDetailsInfo>(TEventDetailsInfo eventDetailsInfo)
            where TEvent : EventBase<TEventDetailsInfo>, new()
            where TEventDetailsInfo : EventDetailsInfo {
            // The generic overload only forwards the type, and its constraints check the class and
            // details pairing at compile time.
            GenerateEvent(typeof(TEvent), eventDetailsInfo);
        }

        public void GenerateEvent(Type eventType, EventDetailsInfo eventDetailsInfo) {
            // The trace is taken here, so it holds this method's frame and those of its caller.
            GenerateEvent(eventType, eventDetailsInfo, new StackTrace());
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is our goal to catch anything here")]
        private void GenerateEvent(Type eventType, EventDetailsInfo eventDetailsInfo, StackTrace stackTrace) {
            try {
                // Single throws when no registered event type, or more than one, uses this class;
                // that, like a failure in the factory or in AddEvent, lands in the catch below.
                _eventsService.AddEvent(_eventFactory.Create(_eventsService.EventTypes.Single(x => x.EventClassType == eventType), eventDetailsInfo, stackTrace));
            }
            catch (Exception e) {
                _logger.ErrorException(e, "Failed to generate event with type '{0}'", eventType);
            }
        }
    }
}
