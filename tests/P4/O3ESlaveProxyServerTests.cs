using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.Contracts.Sockets;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
using Xunit;

namespace Replay.Core.Tests.P4
{
    /// <summary>
    /// The slave side of direct replication: each master connection gets one connection to the slave's server of
    /// the packet's type, on that server's port; closing a connection disposes it.
    /// </summary>
    public class O3ESlaveProxyServerTests
    {
        private sealed class FakeConnection : IO3ESlaveConnection
        {
            public Guid Id { get; set; }
            public ISocket Socket { get { return null; } }
            public Replay.Core.Implementation.O3E.Phantom.DirectReplication.SerializableIpEndPoint LocalEndPoint { get; set; }
            public Replay.Core.Implementation.O3E.Phantom.DirectReplication.SerializableIpEndPoint RemoteEndPoint { get; set; }
            public O3EServerType ServerType { get; set; }
            public int Port { get; set; }
            public int Packets { get; set; }
            public bool Disposed { get; set; }

            public O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket)
            {
                Packets++;
                return null;
            }

            public Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream)
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
                Disposed = true;
            }
        }

        private sealed class FakeFactory : IO3ESlaveConnectionFactory
        {
            public readonly List<FakeConnection> Created = new List<FakeConnection>();

            public IO3ESlaveConnection Create(IPAddress address, int port, CancellationToken cancellationToken, Guid masterConnectionId, O3EServerType serverType)
            {
                var connection = new FakeConnection { Id = masterConnectionId, ServerType = serverType, Port = port };
                Created.Add(connection);
                return connection;
            }
        }

        private static O3EDataPacket Packet(Guid connectionId, O3EServerType serverType)
        {
            var header = new RpcMessageHeader();
            var packet = new O3EDataPacket(ref header, 0, new MemoryAllocator());
            var packetHeader = new O3ESerializableDataPacketWithoutPayload { MessageHeader = header, ConnectionId = connectionId, ServerType = serverType };
            Marshal.StructureToPtr(packetHeader, packet.ContentBuffer.Ptr, false);
            return packet;
        }

        [Fact]
        public void RelaysPacketsOfOneMasterConnectionOverOneSlaveConnectionOnTheServersPort()
        {
            var factory = new FakeFactory();
            var connectionId = Guid.NewGuid();
            using (var proxy = new O3ESlaveProxyServer(IPAddress.Loopback, factory, new O3ESlaveProxyServerConfiguration()))
            {
                using (var packet = Packet(connectionId, O3EServerType.Ost))
                {
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                }
                using (var packet = Packet(Guid.NewGuid(), O3EServerType.Replication))
                {
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                }

                Assert.Equal(2, factory.Created.Count);
                Assert.Equal((int)ServerPorts.OstServerPort, factory.Created[0].Port);
                Assert.Equal(2, factory.Created[0].Packets);
                Assert.Equal((int)ServerPorts.OstReplicationServerPort, factory.Created[1].Port);

                proxy.CloseConnection(connectionId);
                Assert.True(factory.Created[0].Disposed);
                Assert.False(factory.Created[1].Disposed);
            }
            Assert.True(factory.Created[1].Disposed);
        }

        [Fact]
        public void APacketWithoutServerTypeIsRefused()
        {
            var factory = new FakeFactory();
            using (var proxy = new O3ESlaveProxyServer(IPAddress.Loopback, factory, new O3ESlaveProxyServerConfiguration()))
            using (var packet = Packet(Guid.NewGuid(), O3EServerType.None))
            {
                Assert.Throws<InvalidOperationException>(() => proxy.HandleRemoteDataPacketAndGetResponse(packet));
                Assert.Empty(factory.Created);
            }
        }
    }
}
