/*
 * Declares a synchronous send of one email request through the given SMTP server settings.
 */
using Replay.Core.Contracts.Emails;

namespace Replay.Core.Implementation.Emails
{
    public interface IEmailSender
    {
        void SendEmail(SmtpServerSettings serverSettings, SendEmailRequest emailRequest);
    }
}
