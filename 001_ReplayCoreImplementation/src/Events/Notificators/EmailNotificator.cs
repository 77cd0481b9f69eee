using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Emails;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Contracts.Events.EventDefinitions.Notification;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Logging;
using EventDefinitions = Replay.Core.Contracts.Events.EventDefinitions;

namespace Replay.Core.Implementation.Events.Notificators {
    using System.Collections.Generic;
    using Replay.Common.Contracts.Settings;

    /// <summary>
    /// An alerts notificator that sends email message.
    /// </summary>
    public class EmailNotificator : AlertsNotificatorBase<EmailAlertNotificationOptions>, IEmailNotificator {

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The templated messages builder.
        /// </summary>
        private readonly ITemplatedMessagesBuilder _templatedMessagesBuilder;

        /// <summary>
        /// The emails service.
        /// </summary>
        private readonly IEmailsService _emailsService;

        /// <summary>
        /// The email notification options equality comparer.
        /// </summary>
        private readonly IEqualityComparer<EmailAlertNotificationOptions> _emailNotificationOptionsEqualityComparer;

        /// <summary>
        /// The email settings.
        /// </summary>
        private EmailSettings _emailSettings;

        /// <summary>
        /// The events black list. Those events will not cause an email to be sent.
        /// </summary>
        private readonly IList<Type> _eventsBlackList = new List<Type> {
            typeof(EmailNotificationFailedDueToSystemIssuesEvent),
            typeof(EmailNotificationForSomeRecipientsFailedEvent)
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailNotificator"/> class.
        /// </summary>
        /// <param name="applicationConfigService">The application config service.</param>
        /// <param name="templatedMessagesBuilder">The templated messages builder.</param>
        /// <param name="emailsService">The emails service.</param>
        public EmailNotificator(
            IApplicationConfigService applicationConfigService,
            ITemplatedMessagesBuilder templatedMessagesBuilder,
            IEmailsService emailsService)
            : base(applicationConfigService) {
            _templatedMessagesBuilder = templatedMessagesBuilder;
            _emailsService = emailsService;

            _emailNotificationOptionsEqualityComparer = new EmailNotificationOptionsEqualityComparer();
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        protected override ILogger Logger {
            get {
                return _logger;
            }
        }

        /// <summary>
        /// Gets the notification options comparer.
        /// </summary>
        /// <value>
        /// The notification options comparer.
        /// </value>
        protected override IEqualityComparer<EmailAlertNotificationOptions> NotificationOptionsEqualityComparer {
            get {
                return _emailNotificationOptionsEqualityComparer;
            }
        }

        /// <summary>
        /// Sends an email message for testing purposes. 
        /// </summary>
        /// <param name="request">The request.</param>
        public void SendTestEmail(SendTestEventEmailRequest request) {
            // The sample event stands in for a real alert so the templates in the request can be
            // rendered before they are saved. This path never checks EnableEmailNotifications or
            // the black list.
            var sampleEvent = new SampleEmailEvent();

            var subject = _templatedMessagesBuilder.BuildEventMessage(sampleEvent, request.EmailSettings.SubjectTemplate);
            var body = _templatedMessagesBuilder.BuildEventMessage(sampleEvent, request.EmailSettings.BodyTemplate);

            // A test message goes only to the single requested address, with no CC or BCC.
            var emailRequest = new SendEmailRequest {
                To = new StringCollection { request.Address.Address },
                Subject = subject,
                Body = body
            };

            _emailsService.SendEmail(emailRequest);
        }

        /// <summary>
        /// Determines whether a specified given email settings validates.
        /// </summary>
        /// <param name="emailSettings">The email settings.</param>
        /// <returns></returns>
        public bool IsEmailTemplateValid(EmailSettings emailSettings) {
            // Both templates must be valid. The body is checked first, so the subject is not
            // checked once the body fails.
            return _templatedMessagesBuilder.IsTemplateValid(emailSettings.BodyTemplate)
                   && _templatedMessagesBuilder.IsTemplateValid(emailSettings.SubjectTemplate);
        }

        /// <summary>
        /// Processes the alert notification data.
        /// </summary>
        /// <param name="alertNotificationData">The alert notification data.</param>
        protected override void Process(AlertNotificationData<EmailAlertNotificationOptions> alertNotificationData) {
            // Each notification setting gets its own message, built from the same alert.
            foreach (var notificationSetting in alertNotificationData.NotificationSettings) {
                SendEmail(alertNotificationData.Alert, notificationSetting);
            }
        }

        /// <summary>
        /// Gets the value of the notification option.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns></returns>
        protected override EmailAlertNotificationOptions GetNotificationOptionValue(AlertNotificationGroup group) {
            return group.EmailNotificationSettings;
        }

        /// <summary>
        /// Refreshes the general settings of the notificator.
        /// </summary>
        /// <param name="generalSettings">The general settings.</param>
        protected override void RefreshGeneralSettings(CoreAlertsSettings generalSettings) {
            // The whole settings object is swapped in one step, so a concurrent send sees either
            // the old reference or the new one.
            Interlocked.Exchange(ref _emailSettings, generalSettings.EmailSettings);
        }

        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="alert">The alert.</param>
        /// <param name="settings">The settings.</param>
        private void SendEmail(IEvent alert, EmailAlertNotificationOptions settings) {
            // The subject is built before the enable and black-list checks because both skip
            // traces log it.
            var subject = _templatedMessagesBuilder.BuildEventMessage(alert, _emailSettings.SubjectTemplate);
            var body = _templatedMessagesBuilder.BuildEventMessage(alert, _emailSettings.BodyTemplate);

            if (!_emailSettings.EnableEmailNotifications) {
                _logger.Trace("Skipping email with subject '{0}'", subject);
                return;
            }

            // These events report failed email delivery. Mailing them would go through the same
            // sending path that just failed. Matching is on the exact type, so subclasses of a
            // listed event are not skipped.
            if (IsWithinBlackList(alert.EventType.EventClassType)) {
                _logger.Trace("Skipping an e-mail with subject '{0}' because it is in the black list", subject);
                return;
            }

            var request = new SendEmailRequest {
                Subject = subject,
                Body = body
            };

            // Only the Address value of each recipient is copied. An empty To, CC or BCC list adds
            // nothing.
            settings.To.Select(x => x.Address).ForEach(request.To.Add);
            settings.CC.Select(x => x.Address).ForEach(request.CC.Add);
            settings.BCC.Select(x => x.Address).ForEach(request.Bcc.Add);

            _emailsService.SendEmail(request);
        }

        /// <summary>
        /// Determines whether the specified notification event type is within the black list of events that do not invoke an e-mail.
        /// </summary>
        /// <param name="noticationEventType">An event type.</param>
        /// <returns>True if the specified <paramref name="noticationEventType"/> is within the black list of events that do not invoke an e-mail.</returns>
        private bool IsWithinBlackList(Type noticationEventType) {
            return _eventsBlackList.Contains(noticationEventType);
        }

        /// <summary>
        /// An event to include in a sample email.
        /// </summary>
        private class SampleEmailEvent : IEvent {
            /// <summary>
            /// Every property returns a fixed or freshly computed value, so the sample can be
            /// rendered any number of times.
            /// </summary>
            public Guid Id {
                get {
                    return Guid.Empty;
                }
            }

            /// <summary>
            /// This is computed on every read. The subject and body of one test message can
            /// therefore show slightly different times.
            /// </summary>
            public DateTime Timestamp {
                get {
                    return DateTime.UtcNow;
                }
            }

            /// <summary>
            /// A new EventType is returned on each read, carrying the localized sample description,
            /// Information level and the sample kind.
            /// </summary>
            public IEventType EventType {
                get {
                    return new EventType {
                        Description = EventsLocalization.DescriptionAssociatedWithSampleEvent,
                        EventLevel = EventLevel.Information,
                        EventKind = new SampleEventKind()
                    };
                }
            }

            public string Message {
                get {
                    return EventsLocalization.MessageAssociatedWithSampleEvent;
                }
            }

            public string StackTrace {
                get {
                    return string.Empty;
                }
            }

            public bool IsAlert {
                get {
                    return false;
                }
            }

            /// <summary>
            /// This is the only settable member. It starts as false.
            /// </summary>
            public bool IsToastNotificationEnabled { get; set; }

            public EventDefinitions.EventDetailsInfo DetailsInfo {
                get {
                    return new EventDefinitions.EventDetailsInfo();
                }
            }

            public bool Dismissed {
                get {
                    return false;
                }
            }

            public int RepetitionCount {
                get {
                    return 0;
                }
            }

            public WindowsEventLogId WindowsEventId {
                get {
                    return WindowsEventLogId.DefaultEventId;
                }
            }
        }

        /// <summary>
        /// An event kind used by a sample email.
        /// </summary>
        private class SampleEventKind : IEventKind {
            public string EventFullName {
                get {
                    return EventsLocalization.SampleEventName;
                }
            }

            public string EventFriendlyName {
                get {
                    return EventsLocalization.SampleEventName;
                }
            }

            /// <summary>
            /// This is true only for a null or empty hierarchy, so the sample kind falls under no
            /// named hierarchy.
            /// </summary>
            public bool IsPartOfHierarchy(string eventHierarchy) {
                return string.IsNullOrEmpty(eventHierarchy);
            }
        }
    }
}
