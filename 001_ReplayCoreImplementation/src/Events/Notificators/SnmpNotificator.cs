/*
 * Sends each matched alert as an SNMP trap through the SNMP service, relying on the notificator
 * base for queueing and subscription matching. The base calls GetNotificationOptionValue to take
 * the SNMP options out of each group, drops duplicate options by default equality, and calls
 * Process from its consumer task.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Settings;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Snmp;
using Replay.Core.Contracts.Events.Notificators;
using Replay.Core.Contracts.Snmp;
using Replay.Logging;

namespace Replay.Core.Implementation.Events.Notificators
{
    public class SnmpNotificator : AlertsNotificatorBase<SnmpAlertNotificationOptions>, ISnmpNotificator
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ISnmpService _snmpService;

        public SnmpNotificator(IApplicationConfigService applicationConfigService, ISnmpService snmpService)
            : base(applicationConfigService)
        {
            _snmpService = snmpService;
        }

        protected override ILogger Logger
        {
            get { return _logger; }
        }

        protected override IEqualityComparer<SnmpAlertNotificationOptions> NotificationOptionsEqualityComparer
        {
            get { return EqualityComparer<SnmpAlertNotificationOptions>.Default; }
        }

        /// <summary>
        /// Groups carry settings for several methods; this selects only the SNMP part, which the
        /// base then filters on Enabled.
        /// </summary>
        protected override SnmpAlertNotificationOptions GetNotificationOptionValue(AlertNotificationGroup group)
        {
            return group.SnmpNotificationSettings;
        }

        protected override void Process(AlertNotificationData<SnmpAlertNotificationOptions> alertNotificationData)
        {
            foreach (var notifictaionData in alertNotificationData.NotificationSettings)
            {
                // Sends one trap per distinct options entry with the alert's message and level. An
                // exception stops the remaining sends for this alert and is handled by the base's
                // loop.
                _snmpService.SendAlertTrap(notifictaionData.Specific, alertNotificationData.Alert.Message, alertNotificationData.Alert.EventType.EventLevel);
            }
        }
    }
}
