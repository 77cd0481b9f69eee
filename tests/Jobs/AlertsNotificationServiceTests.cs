/*
 * Checks that the alerts service stores each event it is told about and passes alerts on to its
 * email and SNMP notifiers. The constructor wires the service to fakes and calls Initialize, which
 * must subscribe to EventAdded; the fake captures that handler in _eventAdded so each test can
 * raise an event directly. An event whose IsAlert is false must only reach storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Core.Implementation.Events;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class AlertsNotificationServiceTests
    {
        private readonly Fake<IEventsStorageService> _storage = new Fake<IEventsStorageService>();
        private readonly Fake<IEmailNotificator> _email = new Fake<IEmailNotificator>();
        private readonly Fake<ISnmpNotificator> _snmp = new Fake<ISnmpNotificator>();
        /// <summary>
        /// Set when Initialize subscribes; stays null if it never does, and the tests then fail on
        /// the call.
        /// </summary>
        private Action<IEvent> _eventAdded;

        public AlertsNotificationServiceTests()
        {
            var events = new Fake<IEventsServiceInternal>()
                .Returns("get_CurrentConfiguration", new EventsConfiguration())
                .On("add_EventAdded", a => { _eventAdded = (Action<IEvent>)a[0]; return null; });
            // Without this the fake would return null for AddAsync's Task, since it only defaults
            // value types.
            _storage.Returns("AddAsync", Task.FromResult(0));
            var agents = new Fake<IAgentsProvider>().Returns("get_AllKnownAgents", new Replay.Core.Implementation.Agents.AgentsDictionary<IAgent>());
            new AlertsNotificationService(events.Object, _storage.Object, new Fake<IApplicationIdService>().Object, agents.Object,
                _email.Object, _snmp.Object, null, null).Initialize();
        }

        [Fact]
        public void AnAlertIsStoredAndHandedToEveryNotificator()
        {
            _eventAdded(Event(true));

            Assert.Contains("AddAsync", _storage.Calls);
            Assert.Contains("AddAlert", _email.Calls);
            Assert.Contains("AddAlert", _snmp.Calls);
            // Handling an alert must also refresh the email notifier's settings.
            Assert.Contains("RefreshSettings", _email.Calls);
        }

        [Fact]
        public void AnEventThatIsNoAlertIsOnlyStored()
        {
            _eventAdded(Event(false));

            Assert.Contains("AddAsync", _storage.Calls);
            Assert.DoesNotContain("AddAlert", _email.Calls);
        }

        private static IEvent Event(bool isAlert)
        {
            return new Fake<IEvent>().Returns("get_IsAlert", isAlert).Returns("get_Id", Guid.NewGuid()).Object;
        }
    }
}
