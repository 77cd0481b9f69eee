/*
 * Builds one syslog line from the given fields and sends it to the server as a single UTF-8 UDP
 * datagram. Send calls Format, which picks the layout from ProtocolVersion, so that property must
 * be set before sending. Field cleans the header fields that both layouts share.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Replay.Common.Sdks.SysLog
{
    /// <summary>
    /// Sends syslog messages over UDP in the format of RFC 3164 or RFC 5424.
    /// </summary>
    public class SyslogSender : ISyslogSender
    {
        private const string NilValue = "-";

        public ProtocolVersion ProtocolVersion { get; set; }

        public void Send(string serverHostName, int serverPort, Facility facility, Severity severity, DateTime timestamp,
            string hostName, string applicationName, int processId, string messageId, string message)
        {
            var bytes = Encoding.UTF8.GetBytes(Format(facility, severity, timestamp, hostName, applicationName, processId, messageId, message));
            using (var client = new UdpClient())
            {
                client.Send(bytes, bytes.Length, serverHostName, serverPort);
            }
        }

        public string Format(Facility facility, Severity severity, DateTime timestamp, string hostName,
            string applicationName, int processId, string messageId, string message)
        {
            // Priority is facility times 8 plus severity; for example, Local0 (16) with Error (3)
            // gives 131, written as <131>.
            var priority = ((int)facility * 8) + (int)severity;
            // Only Local times are converted; Utc and Unspecified values are used as they are, so
            // an Unspecified time is written as if it were already UTC.
            var utc = timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp;
            if (ProtocolVersion == ProtocolVersion.Rfc5424)
            {
                // <PRI>1 TIMESTAMP HOSTNAME APP-NAME PROCID MSGID STRUCTURED-DATA MSG
                return string.Format(CultureInfo.InvariantCulture, "<{0}>1 {1} {2} {3} {4} {5} {6} {7}",
                    priority,
                    utc.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture),
                    Field(hostName, 255),
                    Field(applicationName, 48),
                    processId.ToString(CultureInfo.InvariantCulture),
                    Field(messageId, 32),
                    NilValue,
                    message ?? string.Empty);
            }
            // <PRI>Mmm dd hh:mm:ss HOSTNAME TAG[PID]: MSG
            var day = utc.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2, ' ');
            // The RFC 3164 layout has no year and no fraction of a second, and a one-digit day is
            // padded with a space, so 5 becomes " 5".
            return string.Format(CultureInfo.InvariantCulture, "<{0}>{1} {2} {3} {4} {5}[{6}]: {7}",
                priority,
                utc.ToString("MMM", CultureInfo.InvariantCulture),
                day,
                utc.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Field(hostName, 255),
                Field(applicationName, 32),
                processId.ToString(CultureInfo.InvariantCulture),
                message ?? string.Empty);
        }

        /// <summary>
        /// Spaces become underscores because spaces separate header fields, null or empty becomes
        /// "-", and the result is cut to maxLength; for example, "my app" gives "my_app".
        /// </summary>
        private static string Field(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return NilValue;
            }
            var result = value.Replace(' ', '_');
            return result.Length > maxLength ? result.Substring(0, maxLength) : result;
        }
    }
}
