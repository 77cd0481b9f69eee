using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Snmp;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.WindowsEventLog;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// A named set of enabled events and the ways their alerts are notified.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class AlertNotificationGroup
    {
        private EventItemsCollection _enabledEvents;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public EventItemsCollection EnabledEvents
        {
            get { return _enabledEvents ?? (_enabledEvents = new EventItemsCollection()); }
            set { _enabledEvents = value; }
        }

        [DataMember]
        public AlertNotificationOptions AlertNotificationSettings { get; set; }

        [DataMember]
        public ToastNotificationOptions ToastNotificationSettings { get; set; }

        [DataMember]
        public ServiceJobsNotificationOptions ServiceJobsNotificationSettings { get; set; }

        [DataMember]
        public EmailAlertNotificationOptions EmailNotificationSettings { get; set; }

        [DataMember]
        public SnmpAlertNotificationOptions SnmpNotificationSettings { get; set; }

        [DataMember]
        public SyslogAlertNotificationOptions SyslogNotificationSettings { get; set; }

        [DataMember]
        public WindowsEventLogAlertNotificationOptions WindowsEventLogNotificationSettings { get; set; }
    }
}
