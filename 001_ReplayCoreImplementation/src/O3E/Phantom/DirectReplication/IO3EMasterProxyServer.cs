/*
 * Exposes its configuration and a Start call, raises events when a data packet arrives or a
 * connection closes, and takes remote data either as a parsed packet or as a raw stream.
 */
using System;
using System.IO;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3EMasterProxyServer : IDisposable
    {
        event EventHandler<O3EConnectionEventArgs> NewDataPacketHasCame;
        event EventHandler<O3EConnectionEventArgs> ConnectionHasBeenClosed;

        O3EMasterProxyServerConfiguration Configuration { get; }

        void HandleRemoteDataPacket(O3EDataPacket dataPacket);
        void HandleRemoteDataPacket(Stream dataStream);
        void Start();
    }
}
