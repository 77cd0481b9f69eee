/*
 * Builds one mail message from a send request and delivers it through an SMTP client made from the
 * server settings. The message and the client are both disposed when the send returns or throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Replay.Core.Contracts.Emails;

namespace Replay.Core.Implementation.Emails
{
    /// <summary>
    /// Sends one e-mail through the given SMTP server.
    /// </summary>
    public class EmailSender : IEmailSender
    {
        public void SendEmail(SmtpServerSettings serverSettings, SendEmailRequest emailRequest)
        {
            // A missing settings object and an empty server name fail alike, before anything is
            // built.
            if (serverSettings == null || string.IsNullOrEmpty(serverSettings.SmtpServer))
            {
                throw new InvalidOperationException("No SMTP server is configured.");
            }
            if (emailRequest == null)
            {
                throw new ArgumentNullException("emailRequest");
            }

            using (var message = new MailMessage())
            {
                // With no sender configured, the sender address is made from core@ followed by the
                // server name itself.
                message.From = new MailAddress(string.IsNullOrEmpty(serverSettings.From) ? "core@" + serverSettings.SmtpServer : serverSettings.From);
                // Blank or whitespace entries in To, CC and BCC are dropped; a malformed address
                // still makes Add throw a FormatException.
                foreach (var address in emailRequest.To.Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    message.To.Add(address);
                }
                foreach (var address in emailRequest.CC.Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    message.CC.Add(address);
                }
                foreach (var address in emailRequest.Bcc.Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    message.Bcc.Add(address);
                }
                message.Subject = emailRequest.Subject ?? string.Empty;
                message.Body = emailRequest.Body ?? string.Empty;
                message.IsBodyHtml = emailRequest.IsBodyHtml;
                foreach (var attachment in emailRequest.Attachments)
                {
                    message.Attachments.Add(new Attachment(attachment.Contents, attachment.FileName, attachment.AttachmentType));
                }

                using (var client = new SmtpClient(serverSettings.SmtpServer, serverSettings.Port))
                {
                    client.EnableSsl = serverSettings.UseSsl;
                    // SmtpClient takes milliseconds, so 30 configured seconds become 30000; zero
                    // or a negative value falls back to DefaultTimeoutSeconds.
                    client.Timeout = (int)TimeSpan.FromSeconds(serverSettings.TimeoutSeconds > 0 ? serverSettings.TimeoutSeconds : SmtpServerSettings.DefaultTimeoutSeconds).TotalMilliseconds;
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Explicit credentials are set only when a user name is configured; otherwise
                    // the client's credential settings stay as they are.
                    if (!string.IsNullOrEmpty(serverSettings.UserName))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(serverSettings.UserName, serverSettings.Password);
                    }
                    client.Send(message);
                }
            }
        }
    }
}
