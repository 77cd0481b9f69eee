/*
 * Options for writing alerts to the Windows event log, with no settings beyond the enabled flag,
 * which alone decides equality and the hash code.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.WindowsEventLog
{
    /// <summary>
    /// Writes alerts to the Windows event log.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class WindowsEventLogAlertNotificationOptions : AlertNotificationMethodOptionsBase
    {
        public override bool Equals(object obj)
        {
            var other = obj as WindowsEventLogAlertNotificationOptions;
            // Null or any other type compares unequal, even another options class with the same
            // Enabled value.
            return other != null && other.Enabled == Enabled;
        }

        public override int GetHashCode()
        {
            return Enabled.GetHashCode();
        }
    }
}
