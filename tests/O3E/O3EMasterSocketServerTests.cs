/*
 * Exercises O3EMasterSocketServer over a loopback TCP connection. The server gets a connection
 * factory, listens on a port the system picks and raises ConnectionCreated for each accepted
 * client. The tests hook the connection it hands out, write an RPC header built with the struct
 * sizes checked first, and then watch either for a data packet or for the connection's completion.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Core.Implementation.Buffers;
using Replay.Core.Implementation.O3E.Phantom.DirectReplication;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class O3EMasterSocketServerTests
    {
        [Fact]
        public void RpcHeadersHaveTheirWireSizes()
        {
            // The header must marshal to 32 bytes and the hash to RpcHashMaxLength bytes, because
            // ToBytes and HeaderLength below rely on these sizes.
            Assert.Equal(32, Marshal.SizeOf(typeof(RpcMessageHeader)));
            Assert.Equal(RpcHashType.RpcHashMaxLength, Marshal.SizeOf(typeof(RpcHashValue)));
        }

        [Fact]
        public void ARequestFromTheNetworkBecomesADataPacketOfTheConnection()
        {
            var factory = new O3EMasterConnectionFactory(new BufferService(), new HashAlgorithmsFactory(), new MemoryAllocator());
            using (var server = new O3EMasterSocketServer(O3EServerType.O3E))
            {
                IO3EMasterConnection connection = null;
                var created = new ManualResetEventSlim();
                var packetCame = new ManualResetEventSlim();
                // These start at values other than the expected ones (Ost instead of O3E, an empty
                // id), so the assertions prove that the handler set them.
                byte opCode = 0;
                uint payloadLength = 0;
                O3EServerType serverType = O3EServerType.Ost;
                Guid connectionId = Guid.Empty;
                byte[] payload = null;

                server.ConnectionCreated += (s, e) =>
                {
                    connection = (IO3EMasterConnection)e.Connection;
                    // The packet handler is attached inside ConnectionCreated, and the test writes
                    // only after created is set, so no packet can arrive before something is
                    // listening for it.
                    connection.NewDataPacketHasCame += (s2, e2) =>
                    {
                        // PacketHeader is a pointer; its fields, and PayloadLength bytes read from
                        // PayloadPtr, are copied into managed locals while the handler runs.
                        unsafe
                        {
                            var header = e2.DataPacket.PacketHeader;
                            opCode = header->MessageHeader.OpCode;
                            payloadLength = header->MessageHeader.PayloadLength;
                            serverType = header->ServerType;
                            connectionId = header->ConnectionId;
                            payload = new byte[payloadLength];
                            Marshal.Copy(e2.DataPacket.PayloadPtr, payload, 0, (int)payloadLength);
                        }

                        packetCame.Set();
                    };
                    created.Set();
                };

                server.Initialize(factory);
                // Port 0 lets the system pick a free port; server.Endpoint gives the port actually
                // bound.
                server.StartListening(new IPEndPoint(IPAddress.Loopback, 0));

                using (var client = new TcpClient())
                {
                    client.Connect(server.Endpoint);
                    Assert.True(created.Wait(5000));

                    // HeaderLength counts the header plus the hash after it, 32 + RpcHashMaxLength
                    // bytes; the flag is 1 with the request magic here, against 2 with the
                    // response magic in the second test.
                    var header = new RpcMessageHeader
                    {
                        Magic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes(Magic.RpcRequestMagic), 0),
                        HeaderLength = (ushort)(Marshal.SizeOf(typeof(RpcMessageHeader)) + Marshal.SizeOf(typeof(RpcHashValue))),
                        IsReqIsResIsMsgReserved = 1,
                        OpCode = (byte)O3ERemoteOpCodes.O3ERemoteRead,
                        PayloadLength = 5,
                        RequestId = 7,
                    };
                    var stream = client.GetStream();
                    // Bytes on the wire: the 32 header bytes, a zeroed hash of RpcHashMaxLength
                    // bytes, then the 5 payload bytes that PayloadLength announced.
                    var headerBytes = ToBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    stream.Write(new byte[RpcHashType.RpcHashMaxLength], 0, RpcHashType.RpcHashMaxLength);
                    stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);

                    Assert.True(packetCame.Wait(5000));
                }

                Assert.Equal((byte)O3ERemoteOpCodes.O3ERemoteRead, opCode);
                Assert.Equal(5u, payloadLength);
                // The client never sends a server type or a connection id; the packet header
                // carries the server's own type and the id of the connection it came on.
                Assert.Equal(O3EServerType.O3E, serverType);
                Assert.Equal(connection.Id, connectionId);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, payload);
            }
        }

        [Fact]
        public void AHeaderThatIsNoRequestEndsTheConnectionBeforeItsPayloadIsAwaited()
        {
            var factory = new O3EMasterConnectionFactory(new BufferService(), new HashAlgorithmsFactory(), new MemoryAllocator());
            using (var server = new O3EMasterSocketServer(O3EServerType.O3E))
            {
                IO3EMasterConnection connection = null;
                var created = new ManualResetEventSlim();
                server.ConnectionCreated += (s, e) =>
                {
                    connection = (IO3EMasterConnection)e.Connection;
                    created.Set();
                };
                server.Initialize(factory);
                server.StartListening(new IPEndPoint(IPAddress.Loopback, 0));

                using (var client = new TcpClient())
                {
                    client.Connect(server.Endpoint);
                    Assert.True(created.Wait(5000));

                    var headerBytes = ToBytes(new RpcMessageHeader
                    {
                        Magic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes(Magic.RpcResponseMagic), 0),
                        HeaderLength = (ushort)(Marshal.SizeOf(typeof(RpcMessageHeader)) + Marshal.SizeOf(typeof(RpcHashValue))),
                        IsReqIsResIsMsgReserved = 2,
                        OpCode = (byte)O3ERemoteOpCodes.O3ERemoteRead,
                        PayloadLength = 5,
                        RequestId = 7,
                    });
                    // Only the header is written; the 5 payload bytes it announces never arrive.
                    client.GetStream().Write(headerBytes, 0, headerBytes.Length);

                    var completion = ((Replay.Common.Contracts.Sockets.ISocketConnectionHandler)connection).Completion;
                    // The completion must fault within five seconds, because if it is still
                    // running Wait returns false and Assert.Throws fails; the inner exception is
                    // the InvalidOperationException the connection ended with.
                    var exception = Assert.Throws<AggregateException>(() => completion.Wait(5000));
                    Assert.IsType<InvalidOperationException>(exception.InnerException);
                }
            }
        }

        private static byte[] ToBytes(RpcMessageHeader header)
        {
            var bytes = new byte[Marshal.SizeOf(typeof(RpcMessageHeader))];
            // The array is pinned so its address stays fixed while StructureToPtr writes into it;
            // the handle is freed in finally even if the write throws.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(header, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }
    }
}
