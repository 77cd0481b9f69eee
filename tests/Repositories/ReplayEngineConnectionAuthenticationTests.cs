/*
 * Drives the Replay Engine connection handler over a fake socket. Bytes the client would send are
 * written into a memory stream that the socket's receive calls read from, and every byte the
 * handler sends is collected in a list. The handler's non-public StartInitializingConnection, and
 * in one test StartHandlingRequest, are invoked by reflection. The fake SSPI server's Authenticate
 * handler reads the token through the reader it is given and, when it lets the client in, calls
 * the completion callback. Each test writes the client bytes with ClientSends, then builds the
 * handler with Handler and runs it with Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.ReplayEngine.Message;
using Replay.Common.Contracts.Sockets;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sspi;
using Replay.Core.Implementation.ReplayEngine;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The authentication handshake that opens a Replay Engine connection: the token of the client goes to the SSPI
    /// server, and the client is told whether it got in (2), must go on (1) or was refused (3); then the first request of
    /// a client that got in.
    /// </summary>
    public class ReplayEngineConnectionAuthenticationTests
    {
        /// <summary>
        /// Everything the fake socket hands to the handler; ClientSends rewinds it so that reads
        /// start at its first byte.
        /// </summary>
        private readonly MemoryStream _fromClient = new MemoryStream();
        /// <summary>
        /// Every byte the handler sent, in order; its replies start with an 8-byte header, so the
        /// status byte is at index 8.
        /// </summary>
        private readonly List<byte> _toClient = new List<byte>();

        [Fact]
        public void TheClientTokenReachesTheSspiServerAndTheClientIsLetIn()
        {
            byte[] received = null;
            var sspi = new Fake<ISspiServer>().On("Authenticate", args =>
            {
                // Reading the token through the handler's reader shows what reached the SSPI
                // server; the callback then reports success with the server token 9, 9.
                received = ((Func<byte[]>)args[1])();
                ((Action<bool, byte[]>)args[0])(true, new byte[] { 9, 9 });
                return null;
            }).Returns("get_AuthenticatedUser", new System.Security.Principal.GenericPrincipal(
                new System.Security.Principal.GenericIdentity("user1", "Negotiate"), new string[0]));
            ClientSends(201, new byte[] { 1, 2, 3 });

            Run(Handler(sspi.Object, bufferSize: 1024));

            Assert.Equal(new byte[] { 1, 2, 3 }, received);
            // After its 8-byte header, the reply is status 2 (let in) followed by the server token
            // exactly as given.
            Assert.Equal(new byte[] { 2, 9, 9 }, _toClient.Skip(8).ToArray());
        }

        [Fact]
        public void ATokenLargerThanTheBuffersIsRefused()
        {
            var sspi = new Fake<ISspiServer>().On("Authenticate", args => ((Func<byte[]>)args[1])());
            // The token is 100 bytes and the buffers are 64, so the token cannot be read into one
            // buffer.
            ClientSends(201, new byte[100]);

            // Task.Wait wraps the handshake's failure in an AggregateException; the test expects
            // an InvalidOperationException at its root, and status 3 to have been sent to the
            // client anyway.
            var error = Assert.Throws<AggregateException>(() => Run(Handler(sspi.Object, bufferSize: 64)));

            Assert.IsType<InvalidOperationException>(error.GetBaseException());
            Assert.Equal(3, _toClient[8]);
        }

        [Fact]
        public void AMountRequestReadsTheImageIdOfTheLengthItGivesAndNoMore()
        {
            string requested = null;
            var sspi = new Fake<ISspiServer>().On("Authenticate", args => { ((Func<byte[]>)args[1])(); ((Action<bool, byte[]>)args[0])(true, null); return null; })
                .Returns("get_AuthenticatedUser", new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("user1"), new string[0]));
            // A one-byte token gets the client in, and the mount request is then appended after
            // the handshake bytes.
            ClientSends(201, new byte[] { 1 });
            var id = System.Text.Encoding.Unicode.GetBytes("image1");
            // Seeking to the end keeps the handshake bytes that ClientSends wrote and then
            // rewound.
            _fromClient.Seek(0, SeekOrigin.End);
            _fromClient.Write(new byte[12], 0, 12); // number, start number and flags of the mount request
            // The id length is written in host byte order by BitConverter, unlike the handshake
            // header, which is in network order; "image1" in UTF-16 is 12 bytes.
            _fromClient.Write(BitConverter.GetBytes((uint)id.Length), 0, 4);
            _fromClient.Write(id, 0, id.Length);
            // If the handler read past the 12 bytes it was given, these bytes would end up in the
            // id, and the lookup would not see image1.
            _fromClient.Write(new byte[17], 0, 17); // the next request, a dismount, already buffered
            _fromClient.Position = 0;
            var handler = Handler(sspi.Object, bufferSize: 1024);
            // The lookup records the id it was asked for and finds no image.
            handler.RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().On("FindVolumeImage", args => { requested = (string)args[0]; return null; }).Object;
            Run(handler);

            // No image has that id, so the mount fails after the lookup.
            var mount = new ReplayMessageHeader { Type = (uint)IPAddress.HostToNetworkOrder(1) };
            // The header type is given in network order, as it arrives off the wire, with 1 for a
            // mount; ThrowsAny accepts the failure whether it comes from Invoke or from Wait.
            Assert.ThrowsAny<Exception>(() => ((Task)typeof(ReplayEngineSocketConnectionHandler)
                .GetMethod("StartHandlingRequest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handler, new object[] { mount })).Wait());

            Assert.Equal("image1", requested);
        }

        private void ClientSends(ushort command, byte[] token)
        {
            // For example, command 201 with a 3-byte token gives the header 0, 0, 0, 201, 0, 0, 0,
            // 3; the first two bytes stay zero.
            var header = new byte[8];
            BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)command)).CopyTo(header, 2);
            BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(token.Length)).CopyTo(header, 4);
            _fromClient.Write(header, 0, header.Length);
            _fromClient.Write(token, 0, token.Length);
            _fromClient.Position = 0;
        }

        private ReplayEngineSocketConnectionHandler Handler(ISspiServer sspi, uint bufferSize)
        {
            var socket = new Fake<ISocket>()
                .On("ReceiveExactly", args =>
                {
                    var buffer = (byte[])args[0];
                    // A short read means the client bytes have run out, and the handler sees this
                    // as a closed socket instead of waiting for more data.
                    if (_fromClient.Read(buffer, (int)args[1], (int)args[2]) != (int)args[2])
                    {
                        throw new SocketClosedException("closed");
                    }

                    return null;
                })
                .On("get_Available", args => (int)(_fromClient.Length - _fromClient.Position))
                .On("Receive", args => _fromClient.Read((byte[])args[0], (int)args[1], (int)args[2]))
                .On("Send", args =>
                {
                    var buffer = (byte[])args[0];
                    // Send is called both with a whole buffer and with a buffer, offset and count;
                    // the two are told apart by the number of arguments.
                    var offset = args.Length > 1 ? (int)args[1] : 0;
                    var count = args.Length > 1 ? (int)args[2] : buffer.Length;
                    _toClient.AddRange(buffer.Skip(offset).Take(count));
                    return count;
                });
            // ATokenLargerThanTheBuffersIsRefused sets this buffer size below the length of the
            // token it sends.
            var allocator = new Fake<IBufferAllocator<byte>>().Returns("get_BufferSize", bufferSize);
            return new ReplayEngineSocketConnectionHandler(allocator.Object, CancellationToken.None, socket.Object, new SharedMountRegistry())
            {
                SspiFactory = new Fake<ISspiFactory>().Returns("CreateServer", sspi).Object,
                ReplayEngineService = new Fake<IReplayEngineServiceInternal>().Object,
            };
        }

        private static void Run(ReplayEngineSocketConnectionHandler handler)
        {
            // StartInitializingConnection is not public, so it is found and invoked by reflection;
            // waiting on its task makes a failure surface as an AggregateException.
            var task = (Task)typeof(ReplayEngineSocketConnectionHandler)
                .GetMethod("StartInitializingConnection", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(handler, null);
            task.Wait();
        }
    }
}
