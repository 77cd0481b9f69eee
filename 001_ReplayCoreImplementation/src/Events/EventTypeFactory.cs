/*
 * Builds an IEventType from an event class. It reads the class's EventAttribute, looks up the
 * message template and type description, and takes the details-info type from the single generic
 * argument of the base class. A parent event type named in the attribute is built by a recursive
 * call to Create, so a chain of ParentEventType attributes yields a matching chain of IEventType
 * objects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

using Replay.Core.Contracts.Events;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Events
{
    public class EventTypeFactory : IEventTypeFactory
    {
        private readonly IEventResourceManager _eventResourceManager;
        private readonly IEventDescriptionBuilder _eventDescriptionBuilder;
        private readonly IEventFriendlyNameBuilder _eventFriendlyNameBuilder;


        public EventTypeFactory(IEventResourceManager eventResourceManager, IEventDescriptionBuilder eventDescriptionBuilder,
                                IEventFriendlyNameBuilder eventFriendlyNameBuilder)
        {
            _eventResourceManager = eventResourceManager;
            _eventDescriptionBuilder = eventDescriptionBuilder;
            _eventFriendlyNameBuilder = eventFriendlyNameBuilder;
        }


        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "EventBase", Justification = "Spelling is OK")]
        public IEventType Create(Type eventClassType)
        {
            // Passing false means only attributes declared on this class itself count, not ones
            // inherited from a base class.
            var eventAttributes = eventClassType.GetCustomAttributes(typeof(EventAttribute), false);

            if (!eventAttributes.Any())
            {
                throw new InvalidOperationException(SafeFormatter.Format(EventsLocalization.Culture,
                                                                         EventsLocalization.TypeDoesNotHaveCustomAttributeExceptionMessage,
                                                                         eventClassType, typeof(EventAttribute)));
            }
            // Single throws if the class carries more than one EventAttribute.
            var eventAttribute = (EventAttribute)eventAttributes.Single();

            // The kind keeps the friendly name builder and uses the class's full name as the event
            // name.
            var eventKind = new EventKind(eventClassType.FullName, _eventFriendlyNameBuilder);

            var eventMessageTemplate = _eventResourceManager.GetEventMessageTemplate(eventClassType);
            var eventTypeDescription = _eventResourceManager.GetEventTypeDescription(eventClassType);

            var parentType = eventClassType.BaseType;
            if (parentType == null)
            {
                throw new InvalidOperationException(EventsLocalization.EventClassShouldHaveBaseClassExceptionMessage);
            }

            // For a base such as SomeBase<Details> this yields Details. A non-generic base yields
            // null and throws below, and more than one generic argument makes SingleOrDefault
            // throw.
            var eventDetailsInfoType = parentType.GetGenericArguments().SingleOrDefault();
            if (eventDetailsInfoType == null)
            {
                throw new InvalidOperationException(EventsLocalization.DetailsInfoTypeHasNotBeenFoundExceptionMessage);
            }

            IEventType parentIEventType = null;

            if (eventAttribute.ParentEventType != null)
                parentIEventType = Create(eventAttribute.ParentEventType);

            return new EventType
                {
                    EventMessageTemplate = eventMessageTemplate,
                    EventKind = eventKind,
                    EventLevel = eventAttribute.Level,
                    EventClassType = eventClassType,
                    EventDetailsInfoType = eventDetailsInfoType,
                    EventScope = eventAttribute.Scope,
                    Description = _eventDescriptionBuilder.BuildEventDescription(eventTypeDescription),
                    IsEnabledByDefault = eventAttribute.EnabledByDefault,
                    IsPersistent = eventAttribute.IsPersistent,
                    ParentEventType = parentIEventType
                };
        }
    }
}
