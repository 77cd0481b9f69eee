namespace Replay.Core.Contracts.Emails
{
    /// <summary>
    /// Sends e-mail through the configured SMTP server.
    /// </summary>
    public interface IEmailsService
    {
        void SendEmail(SendEmailRequest emailRequest);

        SmtpServerSettings ReadSmtpServerSettings();

        void WriteSmtpServerSettings(SmtpServerSettings settings);
    }
}
