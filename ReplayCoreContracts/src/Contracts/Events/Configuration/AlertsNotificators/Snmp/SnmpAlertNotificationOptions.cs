/*
 * Options for SNMP trap alerts, compared by value on the enabled flag and the trap number.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Snmp
{
    /// <summary>
    /// Sends alerts as SNMP traps; Specific is the specific trap number.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class SnmpAlertNotificationOptions : AlertNotificationMethodOptionsBase
    {
        [DataMember]
        public int Specific { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SnmpAlertNotificationOptions;
            // Equal only when both Enabled and Specific match. Null or any other type gives false.
            return other != null && other.Enabled == Enabled && other.Specific == Specific;
        }

        public override int GetHashCode()
        {
            // XOR of the two compared fields, so equal objects always get equal hash codes.
            return Specific.GetHashCode() ^ Enabled.GetHashCode();
        }
    }
}
