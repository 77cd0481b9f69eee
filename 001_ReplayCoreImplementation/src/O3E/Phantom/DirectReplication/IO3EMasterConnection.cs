/*
 * Extends a connection with a settable server type, an entry point for remote data packets and an
 * event raised when packets arrive.
 */
using System;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3EMasterConnection : IO3EConnection
    {
        event EventHandler<O3EConnectionEventArgs> NewDataPacketHasCame;
        new O3EServerType ServerType { get; set; }

        void HandleRemoteDataPacket(O3EDataPacket dataPacket);
    }
}
