/*
 * Builds an EventsService whose dependencies are all fakes, including an event-types builder that
 * returns no types, and initializes it before each test. Adding an event must raise EventAdded
 * with that same instance and queue it once for PopLatestEvents. Each pop drains the queue.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Jobs;
using Replay.Core.Implementation.Events;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EventsServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-eventsservice-" + Guid.NewGuid().ToString("N"));
        private readonly EventsService _service;

        public EventsServiceTests()
        {
            _service = new EventsService(new ConfigurationService(_folder), new InterfaceFake<IEventsStorageService>().Object,
                new InterfaceFake<IApplicationIdService>().Object, new InterfaceFake<IAgentsProvider>().Object,
                new InterfaceFake<IEventFriendlyNameBuilder>().Object, new InterfaceFake<ICoreFeaturesProvider>().Object,
                new InterfaceFake<IEventTypesBuilder>().On("GetEventTypes", _ => new IEventType[0]).Object);
            // Initialize is called once here, before any test uses the service. Dispose releases
            // the service at the end.
            _service.Initialize();
        }

        public void Dispose()
        {
            _service.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void RaisedEventIsHandedOnceToTheLatestEvents()
        {
            IEvent announced = null;
            _service.EventAdded += e => announced = e;
            // The event is built by hand, and its fake type answers only the class type and
            // EventScope.Local.
            var raised = new BackgroundJobFailedEvent
            {
                Id = Guid.NewGuid(),
                Timestamp = DateTime.UtcNow,
                Message = "Job failed",
                DetailsInfo = new EventDetailsInfo(),
                EventType = new InterfaceFake<IEventType>()
                    .On("get_EventClassType", _ => typeof(BackgroundJobFailedEvent))
                    .On("get_EventScope", _ => EventScope.Local)
                    .Object
            };

            _service.AddEvent(raised);

            Assert.Same(raised, announced);
            // The first pop returns the one event and the second returns none, so popping removes
            // what it returns.
            Assert.Single(_service.PopLatestEvents());
            Assert.Empty(_service.PopLatestEvents());
        }
    }
}
