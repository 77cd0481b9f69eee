/*
 * Turns a remote packet or stream into a response of the same form, and closes a single connection
 * by its Guid.
 */
using System;
using System.IO;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3ESlaveProxyServer : IDisposable
    {
        O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket);
        Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream);
        void CloseConnection(Guid connectionId);
    }
}
