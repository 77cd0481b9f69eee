using System;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Ports of the slave's O3E servers that the slave proxy connects to, and the socket timeouts of those connections.
    /// </summary>
    public class O3ESlaveProxyServerConfiguration
    {
        public O3ESlaveProxyServerConfiguration()
        {
            OstPort = ServerPorts.OstServerPort;
            O3EPort = ServerPorts.O3ERemoteServerPort;
            ReplicationPort = ServerPorts.OstReplicationServerPort;

            ReadTimeout = WriteTimeout = TimeSpan.MaxValue;
        }

        public uint OstPort { get; set; }

        public uint O3EPort { get; set; }

        public uint ReplicationPort { get; set; }

        public TimeSpan ReadTimeout { get; set; }

        public TimeSpan WriteTimeout { get; set; }
    }
}
