/*
 * Pairs one notification method's options with the full names of the event types it should fire
 * for. Alerts is created in the constructor, and afterwards only its contents change.
 */
using System.Collections.Specialized;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Snmp;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog;

namespace Replay.Core.Implementation.Events.Notificators
{
    public class AlertsNotificationSettings<T> where T : AlertNotificationMethodOptionsBase
    {
        public AlertsNotificationSettings()
        {
            Alerts = new StringCollection();
        }

        public StringCollection Alerts { get; private set; }

        public T NotificationSettings { get; set; }
    }
}
