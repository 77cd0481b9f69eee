/*
 * Options for sending alerts to a syslog server, compared by value on host name (ignoring case),
 * port, protocol version and the enabled flag.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Syslog
{
    /// <summary>
    /// Sends alerts to a syslog server; ProtocolVersion holds a Replay.Common.Sdks.SysLog.ProtocolVersion value.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class SyslogAlertNotificationOptions : AlertNotificationMethodOptionsBase
    {
        public const int DefaultPortNumber = 514;

        public SyslogAlertNotificationOptions()
        {
            // New options start on port 514 unless PortNumber is set afterwards.
            PortNumber = DefaultPortNumber;
        }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int PortNumber { get; set; }

        [DataMember]
        public int ProtocolVersion { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SyslogAlertNotificationOptions;
            // Host names compare with OrdinalIgnoreCase, so "Server" and "server" count as the
            // same host.
            return other != null && other.Enabled == Enabled && other.PortNumber == PortNumber &&
                   other.ProtocolVersion == ProtocolVersion &&
                   string.Equals(other.HostName, HostName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // A null host is hashed as empty, and the name is lower-cased so that names differing
            // only in case hash alike. Enabled is left out of the hash, which is still consistent
            // because equal objects share the hashed fields.
            return (HostName ?? string.Empty).ToLowerInvariant().GetHashCode() ^ PortNumber ^ ProtocolVersion;
        }
    }
}
