/*
 * Carries the connection, and for packet events the data packet, that an event concerns.
 */
using System;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public class O3EConnectionEventArgs : EventArgs
    {
        public IO3EConnection Connection { get; set; }

        public O3EDataPacket DataPacket { get; set; }
    }
}
