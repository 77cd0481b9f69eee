/*
 * A connection that answers a remote data packet or stream directly with a response of the same
 * form.
 */
using System.IO;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3ESlaveConnection : IO3EConnection
    {
        O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket);
        Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream);
    }
}
