/*
 * Alert configuration of one notification group: which events it enables and how each of its
 * notifications is set. Five members are created lazily on first read and so never read as null,
 * while the alert, toast and service job options are plain properties that stay null until
 * assigned. The lazy getters also matter after deserialization, since DataContractSerializer runs
 * neither field initializers nor constructors.
 */
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Snmp;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.WindowsEventLog;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// A named set of enabled events and the ways their alerts are notified. A way of notifying that the group
    /// does not set is there, switched off, so each notificator can read whether it is enabled.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class AlertNotificationGroup
    {
        /// <summary>
        /// Each is null until the matching property is first read or set; setting null makes the
        /// next read create a new default object.
        /// </summary>
        private EventItemsCollection _enabledEvents;
        private EmailAlertNotificationOptions _emailNotificationSettings;
        private SnmpAlertNotificationOptions _snmpNotificationSettings;
        private SyslogAlertNotificationOptions _syslogNotificationSettings;
        private WindowsEventLogAlertNotificationOptions _windowsEventLogNotificationSettings;

        /// <summary>
        /// Name of the group; AlertingPolicy gives its own default group the name "(Default)".
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// An empty EventItemsCollection on first read means the group enables no events.
        /// </summary>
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
        public EmailAlertNotificationOptions EmailNotificationSettings
        {
            // The fresh EmailAlertNotificationOptions is stored, so later reads and changes all go
            // to the same object.
            get { return _emailNotificationSettings ?? (_emailNotificationSettings = new EmailAlertNotificationOptions()); }
            set { _emailNotificationSettings = value; }
        }

        [DataMember]
        public SnmpAlertNotificationOptions SnmpNotificationSettings
        {
            get { return _snmpNotificationSettings ?? (_snmpNotificationSettings = new SnmpAlertNotificationOptions()); }
            set { _snmpNotificationSettings = value; }
        }

        [DataMember]
        public SyslogAlertNotificationOptions SyslogNotificationSettings
        {
            get { return _syslogNotificationSettings ?? (_syslogNotificationSettings = new SyslogAlertNotificationOptions()); }
            set { _syslogNotificationSettings = value; }
        }

        [DataMember]
        public WindowsEventLogAlertNotificationOptions WindowsEventLogNotificationSettings
        {
            get { return _windowsEventLogNotificationSettings ?? (_windowsEventLogNotificationSettings = new WindowsEventLogAlertNotificationOptions()); }
            set { _windowsEventLogNotificationSettings = value; }
        }
    }
}
