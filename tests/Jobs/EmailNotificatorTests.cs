/*
 * Builds an EmailNotificator over a real template builder and a fake IEmailsService that records
 * every call. The template builder's white-labeling service reads a temp folder. The tests cover
 * three cases: a test mail sent with the default templates, a default notification group with no
 * mail settings, and template validation. Dispose releases the notificator before deleting the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Settings;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Emails;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.Events.Notificators;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class EmailNotificatorTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-mail-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The fake records each call as a member name paired with its argument array. The first
        /// test reads the request back from there.
        /// </summary>
        private readonly InterfaceFake<IEmailsService> _emails = new InterfaceFake<IEmailsService>();
        private readonly EmailNotificator _notificator;

        public EmailNotificatorTests()
        {
            // The null dependencies go unused on the paths these tests take. A test reaching one
            // of them would fail.
            var templates = new TemplatedMessagesBuilder(null, null, null, null, new EventTextComposer(),
                new WhiteLabelingService(new ConfigurationService(_folder)), null);
            _notificator = new EmailNotificator(new InterfaceFake<IApplicationConfigService>().Object, templates, _emails.Object);
        }

        public void Dispose()
        {
            _notificator.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void TestMailWithTheDefaultTemplatesGoesToTheOneAddressFullyRendered()
        {
            _notificator.SendTestEmail(new SendTestEventEmailRequest
            {
                EmailSettings = new EmailSettings(),
                Address = new EmailAddress { Address = "admin@example.com" }
            });

            // Single makes the test fail unless exactly one SendEmail call was made.
            var sent = (SendEmailRequest)_emails.Calls.Single(c => c.Key == "SendEmail").Value[0];
            Assert.Equal(new[] { "admin@example.com" }, sent.To.Cast<string>().ToArray());
            // The rendered subject must begin with the machine name followed by a space.
            Assert.StartsWith(Environment.MachineName + " ", sent.Subject);
            Assert.DoesNotContain("<", sent.Subject);
            // Any "<" or "$" left in the subject or body fails the test. That rules out unrendered
            // placeholder text in the default templates.
            Assert.DoesNotContain("<", sent.Body);
            Assert.DoesNotContain("$", sent.Body);
        }

        [Fact]
        public void AGroupThatSetsNoMailSettingsLeavesMailAlertsOff()
        {
            // Alert settings are empty and the one group is the default group of a fresh
            // AlertingPolicy. No per-agent groups are given. With this input, IsEnabled must stay
            // false.
            _notificator.RefreshSettings(new CoreAlertsSettings(), new[] { new AlertingPolicy().DefaultNotificationGroup },
                new Dictionary<Guid, IEnumerable<AlertNotificationGroup>>());

            Assert.False(_notificator.IsEnabled);
        }

        [Fact]
        public void DefaultTemplatesAreValidAndABrokenOneIsNot()
        {
            Assert.True(_notificator.IsEmailTemplateValid(new EmailSettings()));
            // "<level" opens a placeholder without closing it, so validation must reject the
            // template.
            Assert.False(_notificator.IsEmailTemplateValid(new EmailSettings { BodyTemplate = "Level: <level" }));
        }
    }
}
