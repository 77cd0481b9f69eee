using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Events.Configuration;

namespace Replay.Core.Contracts.Events.Notificators
{
    /// <summary>
    /// One way of notifying about alerts (e-mail, SNMP, syslog, Windows event log); it queues alerts and sends them.
    /// </summary>
    public interface IAlertsNotificator : IDisposable
    {
        event EventHandler ServiceStopping;

        event ThreadExceptionEventHandler NotificationFailed;

        Task InitializationTask { get; set; }

        bool IsEnabled { get; }

        NotificatorState State { get; set; }

        void Initialize();

        void AddAlert(IEvent alert);

        void RefreshSettings(CoreAlertsSettings generalSettings, IEnumerable<AlertNotificationGroup> coreSettings,
            IDictionary<Guid, IEnumerable<AlertNotificationGroup>> agentsSettings);
    }
}
