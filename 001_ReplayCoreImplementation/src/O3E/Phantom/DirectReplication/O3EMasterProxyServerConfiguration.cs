/*
 * Holds the proxy server's suggested listening ports and socket timeouts; Start replaces each port
 * with the one it actually used.
 */
using System;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public class O3EMasterProxyServerConfiguration
    {
        public O3EMasterProxyServerConfiguration()
        {
            OstPort = 10011;
            O3EPort = 11000;
            ReplicationPort = 9920;

            // Both timeouts default to TimeSpan.MaxValue and are copied onto every new
            // connection's socket.
            ReadTimeout = WriteTimeout = TimeSpan.MaxValue;
        }

        public uint OstPort { get; set; }

        public uint O3EPort { get; set; }

        public uint ReplicationPort { get; set; }

        public TimeSpan ReadTimeout { get; set; }

        public TimeSpan WriteTimeout { get; set; }
    }
}
