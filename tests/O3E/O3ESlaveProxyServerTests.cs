/*
 * Tests the slave proxy of direct replication in two ways: with a fake connection factory that
 * records each connection it makes, and with the real factory talking to a loopback TcpListener.
 * Packets are built by hand as an O3EDataPacket whose content buffer starts with an
 * O3ESerializableDataPacketWithoutPayload holding the RPC header, master connection id and server
 * type. The fake tests check that connections are grouped by master connection id, use the port of
 * their server type, and are disposed by CloseConnection or by disposing the proxy. The socket
 * tests check the bytes sent to the slave server and how its reply is turned back into a packet.
 */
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

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// The slave side of direct replication: each master connection gets one connection to the slave's server of
    /// the packet's type, on that server's port; closing a connection disposes it.
    /// </summary>
    public class O3ESlaveProxyServerTests
    {
        /// <summary>
        /// Counts the packets handed to it and records disposal; the stream overload throws, so any
        /// test reaching it fails.
        /// </summary>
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

        /// <summary>
        /// One FakeConnection per Create call, kept in creation order, so tests can index Created
        /// by the order in which the proxy asked for connections.
        /// </summary>
        private sealed class FakeFactory : IO3ESlaveConnectionFactory
        {
            public readonly List<FakeConnection> Created = new List<FakeConnection>();

            public IO3ESlaveConnection Create(IPAddress address, int port, CancellationToken cancellationToken, Guid masterConnectionId, O3EServerType serverType)
            {
                // The connection's Id is the master connection id the proxy passes in, and Port is
                // the port the proxy chose for the server type.
                var connection = new FakeConnection { Id = masterConnectionId, ServerType = serverType, Port = port };
                Created.Add(connection);
                return connection;
            }
        }

        private static O3EDataPacket Packet(Guid connectionId, O3EServerType serverType)
        {
            var header = new RpcMessageHeader();
            // Payload length 0: the packet carries only the header structure written below.
            var packet = new O3EDataPacket(ref header, 0, new MemoryAllocator());
            var packetHeader = new O3ESerializableDataPacketWithoutPayload { MessageHeader = header, ConnectionId = connectionId, ServerType = serverType };
            // The header structure goes at the start of the content buffer, where the proxy reads
            // the connection id and server type; false skips freeing any structure already there.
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
                    // Two packets with the same id and type reuse one slave connection, so
                    // Created[0] counts 2 packets.
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                }
                // A new master connection id with another server type needs a second connection.
                using (var packet = Packet(Guid.NewGuid(), O3EServerType.Replication))
                {
                    proxy.HandleRemoteDataPacketAndGetResponse(packet);
                }

                Assert.Equal(2, factory.Created.Count);
                // Each connection gets the port of its server type: Ost maps to OstServerPort and
                // Replication to OstReplicationServerPort.
                Assert.Equal((int)ServerPorts.OstServerPort, factory.Created[0].Port);
                Assert.Equal(2, factory.Created[0].Packets);
                Assert.Equal((int)ServerPorts.OstReplicationServerPort, factory.Created[1].Port);

                // CloseConnection disposes only the connection of that master id; the other stays
                // open until the proxy is disposed at the end of the using block, as the assert
                // after it checks.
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
                // A packet with server type None is refused before any connection is made, so the
                // factory list stays empty.
                Assert.Throws<InvalidOperationException>(() => proxy.HandleRemoteDataPacketAndGetResponse(packet));
                Assert.Empty(factory.Created);
            }
        }
    }
}

namespace Replay.Core.Tests.O3E
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Implementation.Memory;
    using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
    using Xunit;

    /// <summary>
    /// The slave proxy over a real TCP connection: the request goes to the slave's server as it came, and the
    /// server's reply comes back as a packet of the same master connection; a reply that is no response fails.
    /// </summary>
    public class O3ESlaveConnectionTests
    {
        /// <summary>
        /// Marshalled size of the RPC header; the socket tests find the payload at this offset on
        /// the wire.
        /// </summary>
        private static readonly int HeaderSize = Marshal.SizeOf(typeof(RpcMessageHeader));

        /// <summary>
        /// Builds a header whose magic is the 8 ASCII bytes of the given text read as a UInt64,
        /// with the marshalled size as header length and the given flags and payload length.
        /// </summary>
        private static RpcMessageHeader Header(string magic, ushort flags, uint payloadLength)
        {
            return new RpcMessageHeader
            {
                Magic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes(magic), 0),
                HeaderLength = (ushort)HeaderSize,
                IsReqIsResIsMsgReserved = flags,
                OpCode = 7,
                PayloadLength = payloadLength
            };
        }

        /// <summary>
        /// Serializes the header into a new byte array for the fake server to send.
        /// </summary>
        private static byte[] HeaderBytes(string magic, ushort flags, uint payloadLength)
        {
            var header = Header(magic, flags, payloadLength);
            var bytes = new byte[HeaderSize];
            // The array is pinned so its address stays fixed while StructureToPtr writes into it.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(header, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                // The handle is freed in finally so the array is unpinned even if the write
                // throws.
                handle.Free();
            }
            return bytes;
        }

        /// <summary>
        /// Builds a request packet for server type O3E, with the given payload after the header
        /// structure; its RPC header uses flags 1 and the magic the bad reply below also uses.
        /// </summary>
        private static O3EDataPacket Request(Guid connectionId, byte[] payload)
        {
            var header = new RpcMessageHeader();
            var packet = new O3EDataPacket(ref header, payload.Length, new MemoryAllocator());
            var packetHeader = new O3ESerializableDataPacketWithoutPayload { MessageHeader = Header("OCARPCRQ", 1, (uint)payload.Length), ConnectionId = connectionId, ServerType = O3EServerType.O3E };
            Marshal.StructureToPtr(packetHeader, packet.ContentBuffer.Ptr, false);
            // Copies the payload into the packet's payload area, which the proxy forwards.
            Marshal.Copy(payload, 0, packet.PayloadPtr, payload.Length);
            return packet;
        }

        /// <summary>
        /// Plays the slave server on a background task: it accepts one client, reads exactly a
        /// header plus 3 bytes, the size of both requests sent here, replies with the given bytes
        /// and returns what it received.
        /// </summary>
        private static Task<byte[]> Serve(TcpListener listener, byte[] reply)
        {
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var received = new byte[HeaderSize + 3];
                    var read = 0;
                    // Read may return fewer bytes than asked for, so it loops until the buffer is
                    // full.
                    while (read < received.Length)
                    {
                        read += stream.Read(received, read, received.Length - read);
                    }
                    stream.Write(reply, 0, reply.Length);
                    stream.Flush();
                    return received;
                }
            });
        }

        [Fact]
        public void TheSlaveServersReplyComesBackAsAPacketOfTheMasterConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Reply of a header plus 2 payload bytes, with payload length 2, flags 2 and a
                // magic different from the request's.
                var reply = new byte[HeaderSize + 2];
                Array.Copy(HeaderBytes("OCARPCRS", 2, 2), reply, HeaderSize);
                reply[HeaderSize] = 0xAB;
                reply[HeaderSize + 1] = 0xCD;
                var server = Serve(listener, reply);
                // Points the proxy's O3E port at the listener's ephemeral port, so the connection
                // made for server type O3E reaches the fake server.
                var configuration = new O3ESlaveProxyServerConfiguration { O3EPort = (uint)((IPEndPoint)listener.LocalEndpoint).Port };
                var connectionId = Guid.NewGuid();

                // The real factory opens a TCP connection; the using blocks dispose response,
                // request and proxy in reverse order.
                using (var proxy = new O3ESlaveProxyServer(IPAddress.Loopback, new O3ESlaveConnectionFactory(new MemoryAllocator()), configuration))
                using (var request = Request(connectionId, new byte[] { 1, 2, 3 }))
                using (var response = proxy.HandleRemoteDataPacketAndGetResponse(request))
                {
                    var payload = new byte[2];
                    Marshal.Copy(response.PayloadPtr, payload, 0, 2);
                    Assert.Equal(new byte[] { 0xAB, 0xCD }, payload);
                    // The header read back must carry the request's master connection id and
                    // server type, which the proxy restores itself because only the RPC header and
                    // payload went over the wire.
                    var header = (O3ESerializableDataPacketWithoutPayload)Marshal.PtrToStructure(response.ContentBuffer.Ptr, typeof(O3ESerializableDataPacketWithoutPayload));
                    Assert.Equal(connectionId, header.ConnectionId);
                    Assert.Equal(O3EServerType.O3E, header.ServerType);
                }

                // Result waits for the server task; the request payload sits right after the RPC
                // header, showing the proxy sent that header and payload without the packet's own
                // id and type fields.
                var sent = server.Result;
                Assert.Equal(new byte[] { 1, 2, 3 }, new[] { sent[HeaderSize], sent[HeaderSize + 1], sent[HeaderSize + 2] });
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AReplyThatIsNoResponseFails()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The fake server answers with a header of the request's magic and flags and no
                // payload.
                var server = Serve(listener, HeaderBytes("OCARPCRQ", 1, 0));
                var configuration = new O3ESlaveProxyServerConfiguration { O3EPort = (uint)((IPEndPoint)listener.LocalEndpoint).Port };

                using (var proxy = new O3ESlaveProxyServer(IPAddress.Loopback, new O3ESlaveConnectionFactory(new MemoryAllocator()), configuration))
                using (var request = Request(Guid.NewGuid(), new byte[] { 1, 2, 3 }))
                {
                    // The proxy rejects that reply with InvalidOperationException instead of
                    // returning a packet.
                    Assert.Throws<InvalidOperationException>(() => proxy.HandleRemoteDataPacketAndGetResponse(request));
                }
                // Waiting keeps the server task from outliving the test and rethrows any exception
                // it hit.
                server.Wait();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
