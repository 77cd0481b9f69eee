/*
 * Alerting setup built from a default group and a list of further groups, both created on first
 * read so that neither reads as null.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// The default notification group, named "(Default)", and any number of additional groups.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class AlertingPolicy
    {
        public const string DefaultGroupName = "(Default)";

        private AlertNotificationGroup _defaultNotificationGroup;
        private AlertNotificationGroupsCollection _additionalNotificationGroups;

        [DataMember]
        public AlertNotificationGroup DefaultNotificationGroup
        {
            get
            {
                // A missing default group is made with alerts enabled, and its email, SNMP, syslog
                // and event log options come from AlertNotificationGroup's own lazy getters.
                // Setting the property to null brings back this fresh default on the next read, in
                // place of any group assigned before.
                return _defaultNotificationGroup ?? (_defaultNotificationGroup = new AlertNotificationGroup
                    {
                        Name = DefaultGroupName,
                        AlertNotificationSettings = new AlertNotificationOptions { Enabled = true }
                    });
            }
            set { _defaultNotificationGroup = value; }
        }

        [DataMember]
        public AlertNotificationGroupsCollection AdditionalNotificationGroups
        {
            get { return _additionalNotificationGroups ?? (_additionalNotificationGroups = new AlertNotificationGroupsCollection()); }
            set { _additionalNotificationGroups = value; }
        }
    }
}
