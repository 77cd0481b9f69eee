using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Settings;
using Replay.Common.Implementation.LogExtension;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.WindowsEventLog;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Logging;

namespace Replay.Core.Implementation.Events.Notificators {
    using System.Collections.Generic;

    /// <summary>
    /// An alerts notificator that sends alerts to Windows event log.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I can't help that the base class implements the IDisposable inherited from the interface")]
    public class WindowsEventLogNotificator : AlertsNotificatorBase<WindowsEventLogAlertNotificationOptions>, IWindowsEventLogNotificator {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The event log name - it should be unique for current company.
        /// </summary>
        private readonly string _eventLogName;

        /// <summary>
        /// The event log source - it should be unique for current product (not company)
        /// </summary>
        private readonly string _eventLogSource;

        /// <summary>
        /// The event log.
        /// </summary>
        private readonly Lazy<EventLog> _eventLog;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsEventLogNotificator"/> class.
        /// </summary>
        /// <param name="applicationConfigService">The application configuration service.</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        public WindowsEventLogNotificator(IApplicationConfigService applicationConfigService, IWhiteLabelingService whiteLabelingService)
            : base(applicationConfigService) {
            // Opening is deferred until the first enabled write, so building the notificator never
            // touches the event log. The factory runs after the constructor, so both name fields
            // are set by then. Lazy runs OpenEventLog once. If it throws, the same exception is
            // rethrown on every later access.
            _eventLog = new Lazy<EventLog>(OpenEventLog);
            // The log name is the short company name. The source is "<company> <product>", for
            // example short name "X" and product "Y" give the source "X Y".
            _eventLogName = whiteLabelingService.WhiteLabelingInfo.ShortCompanyName;
            _eventLogSource = _eventLogName + " " + whiteLabelingService.WhiteLabelingInfo.ProductName;
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        protected override ILogger Logger {
            get {
                return _logger;
            }
        }

        /// <summary>
        /// Gets the notification options comparer.
        /// </summary>
        /// <value>
        /// The notification options comparer.
        /// </value>
        protected override IEqualityComparer<WindowsEventLogAlertNotificationOptions> NotificationOptionsEqualityComparer {
            get {
                return EqualityComparer<WindowsEventLogAlertNotificationOptions>.Default;
            }
        }

        /// <summary>
        /// Gets the value of the notification option.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>The notification option (value) associated with the specified <paramref name="group"/>.</returns>
        protected override WindowsEventLogAlertNotificationOptions GetNotificationOptionValue(AlertNotificationGroup group) {
            return group.WindowsEventLogNotificationSettings;
        }

        /// <summary>
        /// Processes the alert notification data.
        /// </summary>
        /// <param name="alertNotificationData">The alert notification data.</param>
        protected override void Process(AlertNotificationData<WindowsEventLogAlertNotificationOptions> alertNotificationData) {
            foreach (WindowsEventLogAlertNotificationOptions windowsEventLogAlertNotificationOption in alertNotificationData.NotificationSettings) {
                // Disabled options write nothing and do not trigger opening the log.
                bool isAlertNotificationMethodEnabled = windowsEventLogAlertNotificationOption.Enabled;

                if (isAlertNotificationMethodEnabled) {
                    // The Windows event id is passed as its integer value and becomes the entry's
                    // event id.
                    _eventLog.Value.SafeWriteEntry(
                        alertNotificationData.Alert.Message,
                        GetEventLogEntryTypeFromLogLevel(alertNotificationData.Alert.EventType.EventLevel),
                        (int) alertNotificationData.Alert.WindowsEventId);
                }
            }
        }

        /// <summary>
        /// Opens the event log.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Unless the Source property setters throws, I think I'm safe")]
        private EventLog OpenEventLog() {
            // SourceExists searches every log on the machine. A source already registered under a
            // different log is left there. Creating a source usually needs administrative rights.
            if (!EventLog.SourceExists(_eventLogSource)) {
                EventLog.CreateEventSource(_eventLogSource, _eventLogName);
            }

            // Setting Source here means every entry written through this instance is attributed to
            // the product source.
            var eventLog = new EventLog(_eventLogName) {
                Source = _eventLogSource
            };

            return eventLog;
        }

        /// <summary>
        /// Gets the event log entry type from log level.
        /// </summary>
        /// <param name="eventLevel">The event level.</param>
        /// <returns></returns>
        private static EventLogEntryType GetEventLogEntryTypeFromLogLevel(EventLevel eventLevel) {
            // System becomes an Information entry. Critical, Panic, Error and any unlisted level
            // become Error, because the event log has no critical type.
            switch (eventLevel) {
                case EventLevel.System:
                case EventLevel.Information:
                    return EventLogEntryType.Information;

                case EventLevel.Warning:
                    return EventLogEntryType.Warning;

                default:
                    return EventLogEntryType.Error;
            }
        }
    }
}
