/*
 * Drives an EventGenerator built on a real EventFactory and a fake internal events service. Each
 * test decides what the service's EventTypes getter returns. A raised event must reach AddEvent
 * with its template rendered, its details kept and a non-empty id. When the event's class is
 * missing from the types, or registered twice, GenerateEvent must return normally and AddEvent
 * must never be called.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventGeneratorTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-generator-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Property getters are faked and recorded by their accessor names, such as
        /// "get_EventTypes".
        /// </summary>
        private readonly InterfaceFake<IEventsServiceInternal> _eventsService = new InterfaceFake<IEventsServiceInternal>();
        private readonly EventGenerator _generator;

        public EventGeneratorTests()
        {
            var templates = new TemplatedMessagesBuilder(null, null, null, null, new EventTextComposer(),
                new WhiteLabelingService(new ConfigurationService(_folder)), null);
            _generator = new EventGenerator(new EventFactory(templates), _eventsService.Object);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void RaisedEventIsStoredWithItsRenderedMessage()
        {
            // The template's <hostName> placeholder is expected to render as
            // Environment.MachineName. For example, on a host named "srv1" the message is "A job
            // failed on srv1".
            _eventsService.On("get_EventTypes", _ => new[] { EventType(typeof(BackgroundJobFailedEvent), "A job failed on <hostName>") });

            _generator.GenerateEvent<BackgroundJobFailedEvent, BackgroundJobEventDetailsInfo>(new BackgroundJobEventDetailsInfo());

            // The stored event is read back as the first argument of the single recorded AddEvent
            // call.
            var stored = (IEvent)_eventsService.Calls.Single(c => c.Key == "AddEvent").Value[0];
            Assert.IsType<BackgroundJobFailedEvent>(stored);
            Assert.Equal("A job failed on " + Environment.MachineName, stored.Message);
            Assert.IsType<BackgroundJobEventDetailsInfo>(stored.DetailsInfo);
            // The generator must assign an id; Guid.Empty fails the test.
            Assert.NotEqual(Guid.Empty, stored.Id);
        }

        [Fact]
        public void EventOfAnUnknownTypeIsDroppedWithoutFailingTheCaller()
        {
            // Only OtherEvent is registered, so BackgroundJobFailedEvent finds no matching type.
            _eventsService.On("get_EventTypes", _ => new[] { EventType(typeof(OtherEvent), "other") });

            _generator.GenerateEvent<BackgroundJobFailedEvent, BackgroundJobEventDetailsInfo>(new BackgroundJobEventDetailsInfo());

            Assert.DoesNotContain(_eventsService.Calls, c => c.Key == "AddEvent");
        }

        [Fact]
        public void EventTypeRegisteredTwiceIsDroppedWithoutFailingTheCaller()
        {
            // Two entries name the same class. The test requires that the event is dropped, rather
            // than taking the first or second template.
            _eventsService.On("get_EventTypes", _ => new[]
            {
                EventType(typeof(BackgroundJobFailedEvent), "first"),
                EventType(typeof(BackgroundJobFailedEvent), "second")
            });

            // The overload that takes a Type must apply the same duplicate rule as the generic
            // one.
            _generator.GenerateEvent(typeof(BackgroundJobFailedEvent), new BackgroundJobEventDetailsInfo());

            Assert.DoesNotContain(_eventsService.Calls, c => c.Key == "AddEvent");
        }

        /// <summary>
        /// The fake answers only the class-type and message-template getters. Those are the only
        /// EventType members these tests give values to.
        /// </summary>
        private static IEventType EventType(Type eventClass, string template)
        {
            return new InterfaceFake<IEventType>()
                .On("get_EventClassType", _ => eventClass)
                .On("get_EventMessageTemplate", _ => template)
                .Object;
        }

        /// <summary>
        /// A separate event class with the same details type. Registering it gives the generator a
        /// type list with no entry for BackgroundJobFailedEvent.
        /// </summary>
        private class OtherEvent : EventBase<BackgroundJobEventDetailsInfo>
        {
        }
    }
}
