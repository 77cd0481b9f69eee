/*
 * Pairs an event with the notification settings used to deliver it. The generic form carries a
 * sequence of settings of one options type, while the older form carries a single settings object,
 * and both take their values only through the constructor.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.Configuration;

namespace Replay.Core.Implementation.Events {
    public class AlertNotificationData<T> where T : AlertNotificationMethodOptionsBase {
        public AlertNotificationData(IEvent alert, IEnumerable<T> notificationSettings) {
            Alert = alert;
            NotificationSettings = notificationSettings;
        }

        public IEvent Alert { get; private set; }
        /// <summary>
        /// The sequence is kept as passed in, so a lazily evaluated query is enumerated again by
        /// each reader.
        /// </summary>
        public IEnumerable<T> NotificationSettings { get; private set; }
    }


    public class AlertNotificationDataOld {
        public AlertNotificationDataOld(IEvent alert, AlertNotificationMethodOptionsBase notificationSettings) {
            Alert = alert;
            NotificationSettings = notificationSettings;
        }

        public IEvent Alert { get; private set; }
        public AlertNotificationMethodOptionsBase NotificationSettings { get; private set; }
    }
}
