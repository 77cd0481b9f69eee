using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Replay.Common.Contracts.Settings;
using Replay.Common.Sdks.SysLog;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Logging;

namespace Replay.Core.Implementation.Events.Notificators {
    /// <summary>
    /// An alerts notificator that sends syslog alerts.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I can't help that the base class implements the IDisposable inherited from the interface")]
    public class SyslogNotificator : AlertsNotificatorBase<SyslogAlertNotificationOptions>, ISyslogNotificator {
        /// <summary>The logger.</summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>The default syslog facility.</summary>
        private const Facility DefaultFacility = Facility.SecurityOrAuthorization2;

        /// <summary>The default syslog application name (used to identify the senders in the log files).</summary>
        private const string DefaultApplicationName = "AppRecovery";

        /// <summary>The syslog sender factory.</summary>
        private readonly ISyslogSenderFactory _syslogSenderFactory;

        /// <summary>The syslog senders.</summary>
        private readonly ConcurrentDictionary<ProtocolVersion, ISyslogSender> _syslogSenders =
            new ConcurrentDictionary<ProtocolVersion, ISyslogSender>();

        /// <summary>Initializes a new instance of the <see cref="SyslogNotificator" /> class.</summary>
        /// <param name="applicationConfigService">The application configuration service.</param>
        /// <param name="syslogSenderFactory">The syslog sender factory.</param>
        public SyslogNotificator(IApplicationConfigService applicationConfigService, ISyslogSenderFactory syslogSenderFactory)
            : base(applicationConfigService) {
            // Senders are created lazily in Process, one per protocol version.
            _syslogSenderFactory = syslogSenderFactory;
        }

        /// <summary>Gets the logger.</summary>
        /// <value>The logger.</value>
        protected override ILogger Logger {
            get {
                return _logger;
            }
        }

        /// <summary>Gets the notification options comparer.</summary>
        /// <value>The notification options comparer.</value>
        protected override IEqualityComparer<SyslogAlertNotificationOptions> NotificationOptionsEqualityComparer {
            get {
                // Options compare with their type's default equality.
                return EqualityComparer<SyslogAlertNotificationOptions>.Default;
            }
        }

        /// <summary>Gets the value of the notification option.</summary>
        /// <param name="group">The group.</param>
        /// <returns>The notification option (value) associated with the specified <paramref name="group"/>.</returns>
        protected override SyslogAlertNotificationOptions GetNotificationOptionValue(AlertNotificationGroup group) {
            var syslogAlertNotificationOptions = group.SyslogNotificationSettings;

            return syslogAlertNotificationOptions;
        }

        /// <summary>Processes the alert notification data.</summary>
        /// <param name="alertNotificationData">The alert notification data.</param>
        protected override void Process(AlertNotificationData<SyslogAlertNotificationOptions> alertNotificationData) {
            IEnumerable<SyslogAlertNotificationOptions> syslogAlertNotificationOptionsList =
                alertNotificationData.NotificationSettings;

            foreach (SyslogAlertNotificationOptions syslogAlertNotificationOptions in syslogAlertNotificationOptionsList) {
                // Disabled options are skipped before any sender is looked up or created.
                bool isAlertNotificationMethodEnabled = syslogAlertNotificationOptions.Enabled;

                if (isAlertNotificationMethodEnabled) {
                    // The stored integer is cast without a range check. A value outside the enum
                    // still gets its own cached sender.
                    var syslogProtocolVersion = (ProtocolVersion) syslogAlertNotificationOptions.ProtocolVersion;
                    ISyslogSender syslogSender = null;
                    // One sender is shared by all destinations that use the same protocol version.
                    // Host and port are passed on each Send, not bound to the sender.
                    bool hasSenderBeenCreatedForGivenSyslogVersion = _syslogSenders.TryGetValue(syslogProtocolVersion, out syslogSender);
                    
                    if (!hasSenderBeenCreatedForGivenSyslogVersion) {
                        syslogSender = _syslogSenderFactory.Create();
                        // The version is set before the sender is cached, so a cached sender
                        // always carries its version.
                        syslogSender.ProtocolVersion = syslogProtocolVersion;

                        _syslogSenders[syslogProtocolVersion] = syslogSender;
                    }

                    // The facility and application name are fixed. The Windows event id becomes
                    // the message id as invariant-culture digits, for example 1000 -> "1000",
                    // independent of the server's locale.
                    syslogSender.Send(
                        syslogAlertNotificationOptions.HostName,
                        syslogAlertNotificationOptions.PortNumber,
                        DefaultFacility,
                        GetSyslogSeverityFromEventLevel(alertNotificationData.Alert.EventType.EventLevel),
                        alertNotificationData.Alert.Timestamp,
                        Environment.MachineName,
                        DefaultApplicationName,
                        System.Diagnostics.Process.GetCurrentProcess().Id,
                        ((int) alertNotificationData.Alert.WindowsEventId).ToString(CultureInfo.InvariantCulture),
                        alertNotificationData.Alert.Message);
                }
            }
        }

        /// <summary>Gets the syslog severity from given AppRecovery event level.</summary>
        /// <param name="eventLevel">The event level.</param>
        /// <returns>The proper syslog serverity equivalent to the specified AppRecovery <paramref name="eventLevel"/>.</returns>
        private static Severity GetSyslogSeverityFromEventLevel(EventLevel eventLevel) {
            // System maps to Informational and Panic, the most severe level, to Emergency. Levels
            // not listed here fall back to Error.
            switch (eventLevel) {
                case EventLevel.System:
                case EventLevel.Information:
                    return Severity.Informational;
                case EventLevel.Warning:
                    return Severity.Warning;
                case EventLevel.Error:
                    return Severity.Error;
                case EventLevel.Critical:
                    return Severity.Critical;
                case EventLevel.Panic:
                    return Severity.Emergency;

                default:
                    return Severity.Error;
            }
        }
    }
}
