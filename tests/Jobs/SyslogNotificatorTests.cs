/*
 * Checks the severity a syslog alert goes out with. A SyslogNotificator is given a sender factory
 * whose sender records the severity of each Send, then one enabled syslog group for the Core.Panic
 * event, and then a Panic-level event of that name; the test passes when the recorded severity is
 * Emergency.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Replay.Common.Contracts.Settings;
using Replay.Common.Sdks.SysLog;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog;
using Replay.Core.Implementation.Events.Notificators;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class SyslogNotificatorTests
    {
        [Fact]
        public void APanicAlertGoesOutAsAnEmergency()
        {
            // TryTake below waits up to ten seconds on this collection, so the send may happen on
            // the calling thread or later on another one.
            var sent = new BlockingCollection<Severity>();
            // The fourth argument of Send is read as the Severity.
            var sender = new Fake<ISyslogSender>().On("Send", args => { sent.Add((Severity)args[3]); return null; });
            var factory = new Fake<ISyslogSenderFactory>().Returns("Create", sender.Object);
            // The configuration service answers every member with the default of its type.
            using (var notificator = new SyslogNotificator(new Fake<IApplicationConfigService>().Object, factory.Object))
            {
                var group = new AlertNotificationGroup { Name = "syslog" };
                group.EnabledEvents.Add(new EventItem { Event = "Core.Panic" });
                group.SyslogNotificationSettings = new SyslogAlertNotificationOptions { Enabled = true, HostName = "localhost" };
                // The per-agent dictionary is empty, so only the core-wide group is configured.
                notificator.RefreshSettings(new CoreAlertsSettings(), new[] { group }, new Dictionary<Guid, IEnumerable<AlertNotificationGroup>>());
                // The event's kind carries the same full name that the group enables.
                var kind = new Fake<IEventKind>().Returns("get_EventFullName", "Core.Panic").Object;
                var type = new Fake<IEventType>().Returns("get_EventKind", kind).Returns("get_EventLevel", EventLevel.Panic).Object;

                notificator.AddAlert(new Fake<IEvent>().Returns("get_EventType", type).Object);

                Severity severity;
                Assert.True(sent.TryTake(out severity, TimeSpan.FromSeconds(10)));
                Assert.Equal(Severity.Emergency, severity);
            }
        }
    }
}
