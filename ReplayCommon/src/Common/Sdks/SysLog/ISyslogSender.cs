/*
 * Contract for sending one syslog message to a server, with the message format chosen through
 * ProtocolVersion before Send is called.
 */
using System;

namespace Replay.Common.Sdks.SysLog
{
    public interface ISyslogSender
    {
        ProtocolVersion ProtocolVersion { get; set; }

        void Send(string serverHostName, int serverPort, Facility facility, Severity severity, DateTime timestamp,
            string hostName, string applicationName, int processId, string messageId, string message);
    }
}
