/*
 * Reads the current SMTP settings for each send and hands them, with the request, to the injected
 * sender, then logs the outcome. Reading and writing the settings go through the configurable base
 * class under the name EmailsService.
 */
using System;
using System.Net.Mail;
using Replay.Core.Contracts.Emails;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Notification;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Emails
{
    /// <summary>
    /// Sends e-mail through the SMTP server kept in its configuration. A failed send raises an
    /// event (some recipients failed, or the whole send failed) and the caller gets an
    /// EmailSendingFailedException with the cause inside.
    /// </summary>
    public class EmailsService : ConfigurableService<SmtpServerSettings>, IEmailsService
    {
        public const string ServiceConfigurationName = "EmailsService";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IEmailSender _emailSender;
        private readonly IEventGenerator _eventGenerator;

        public EmailsService(IConfigurationService configurationService, IEmailSender emailSender, IEventGenerator eventGenerator)
            : base(configurationService, ServiceConfigurationName)
        {
            _emailSender = emailSender;
            _eventGenerator = eventGenerator;
        }

        public void SendEmail(SendEmailRequest emailRequest)
        {
            var settings = CurrentConfiguration;
            try
            {
                _emailSender.SendEmail(settings, emailRequest);
                _logger.Debug("E-mail '{0}' sent", emailRequest.Subject);
            }
            catch (SmtpFailedRecipientsException e)
            {
                // This catch must stay above the general one: the recipients failure is an
                // Exception too, and only here does it raise the some-recipients event instead of
                // the system-issues one.
                _logger.WarnException(e, "E-mail '{0}' was not delivered to some recipients", emailRequest.Subject);
                _eventGenerator.GenerateEvent<EmailNotificationForSomeRecipientsFailedEvent, EventDetailsInfo>(
                    new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(e) });
                // Both paths rethrow it wrapped, with the original as the inner exception, so
                // callers see one exception type.
                throw new EmailSendingFailedException(e.Message, e);
            }
            catch (Exception e)
            {
                // Everything else lands here, including the sender's own checks for a missing SMTP
                // server or request, so those also raise the system-issues event.
                _logger.ErrorException(e, "Failed to send e-mail '{0}'", emailRequest.Subject);
                _eventGenerator.GenerateEvent<EmailNotificationFailedDueToSystemIssuesEvent, EventDetailsInfo>(
                    new EventDetailsInfo { ErrorDetails = new WCFClientBase.ServerError(e) });
                throw new EmailSendingFailedException(e.Message, e);
            }
        }

        /// <summary>
        /// Both settings methods pass straight through to the configurable base class.
        /// </summary>
        public SmtpServerSettings ReadSmtpServerSettings()
        {
            return ReadConfiguration();
        }

        public void WriteSmtpServerSettings(SmtpServerSettings settings)
        {
            WriteConfiguration(settings);
        }
    }
}
