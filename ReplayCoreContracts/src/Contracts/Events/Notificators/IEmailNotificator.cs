/*
 * An alert notificator that can also send a test e-mail and check the e-mail template in the given
 * settings.
 */
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;

namespace Replay.Core.Contracts.Events.Notificators
{
    public interface IEmailNotificator : IAlertsNotificator
    {
        void SendTestEmail(SendTestEventEmailRequest request);

        bool IsEmailTemplateValid(EmailSettings emailSettings);
    }
}
