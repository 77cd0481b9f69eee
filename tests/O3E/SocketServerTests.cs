/*
 * Starts a socket server on a loopback port and drives it with a plain TCP client, using a handler
 * that answers each 4-byte integer request with the value plus one. The factory creates and starts
 * a handler for each connection and keeps the latest one, so tests can wait on its completion. The
 * server raises events when a connection is created and when it closes. Tests cover in-order
 * answers, shutdown after the client closes, shutdown when the server stops listening, and refusal
 * to start without a factory. A last test checks the memory-based MD5 and Adler-32 routines
 * against fixed expected values.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Sockets;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Common.Implementation.Sockets;
using Replay.Logging;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class SocketServerTests
    {
        /// <summary>
        /// Sequential layout with Pack = 1 makes the request exactly the four bytes of its integer,
        /// which is what the client writes and reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Request
        {
            public int Value;
        }

        private sealed class IncrementingHandler : RequestResponseSocketConnectionHandler<Request>
        {
            /// <summary>
            /// No parent object is passed to the base handler (the first argument is null).
            /// </summary>
            public IncrementingHandler(CancellationToken token, ISocket socket)
                : base(null, token, socket)
            {
            }

            protected override ILogger Logger => null;

            protected override Task StartHandlingRequest(Request request)
            {
                // Each request is answered synchronously with its value plus one before the
                // returned task completes.
                WriteDataStructure(new Request { Value = request.Value + 1 });
                return Task.FromResult(0);
            }
        }

        private sealed class Factory : ISocketConnectionHandlerFactory
        {
            public IncrementingHandler Last;

            /// <summary>
            /// The handler starts before it is returned, and it is remembered so a test can wait on
            /// its Completion later.
            /// </summary>
            public ISocketConnectionHandler HandleConnection(CancellationToken cancellationToken, ISocket socket)
            {
                var handler = new IncrementingHandler(cancellationToken, socket);
                handler.StartHandlingConnection();
                Last = handler;
                return handler;
            }
        }

        /// <summary>
        /// Each hook only sets an event, so tests can wait for a connection to open or close, with
        /// a timeout.
        /// </summary>
        private sealed class Server : SocketServer
        {
            public readonly ManualResetEventSlim Created = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();

            protected override void OnConnectionCreated(ISocketConnectionHandler handler) => Created.Set();

            protected override void OnConnectionClosed(ISocketConnectionHandler handler) => Closed.Set();
        }

        [Fact]
        public void RequestsAreAnsweredInOrderAndAClientCloseEndsTheHandler()
        {
            var factory = new Factory();
            using (var server = new Server())
            {
                server.Initialize(factory);
                // Port 0 lets the operating system pick a free port, and the endpoint then reports
                // the port actually bound, which the next line requires to be non-zero.
                server.StartListening(new IPEndPoint(IPAddress.Loopback, 0));
                Assert.NotEqual(0, server.Endpoint.Port);

                using (var client = new TcpClient())
                {
                    client.Connect(server.Endpoint);
                    var stream = client.GetStream();
                    // Requests 0, 10 and 20 must come back as 1, 11 and 21, in order, on the same
                    // connection.
                    for (var i = 0; i < 3; i++)
                    {
                        stream.Write(BitConverter.GetBytes(10 * i), 0, 4);
                        var answer = new byte[4];
                        var read = 0;
                        // A stream read may return fewer bytes than asked for, so the loop keeps
                        // reading until all four have arrived.
                        while (read < 4)
                        {
                            read += stream.Read(answer, read, 4 - read);
                        }

                        Assert.Equal(10 * i + 1, BitConverter.ToInt32(answer, 0));
                    }

                    Assert.True(server.Created.Wait(5000));
                }

                // Disposing the client closes the connection. The server must then report the
                // close, and the handler must finish normally rather than fault or be cancelled.
                Assert.True(server.Closed.Wait(5000));
                Assert.True(factory.Last.Completion.Wait(5000));
                Assert.Equal(TaskStatus.RanToCompletion, factory.Last.Completion.Status);
            }
        }

        [Fact]
        public void StoppingEndsOpenConnections()
        {
            var factory = new Factory();
            // The server is not in a using block here; it is disposed at the end, after it has
            // stopped listening.
            var server = new Server();
            server.Initialize(factory);
            server.StartListening(new IPEndPoint(IPAddress.Loopback, 0));
            using (var client = new TcpClient())
            {
                client.Connect(server.Endpoint);
                Assert.True(server.Created.Wait(5000));

                // Stopping must clear the endpoint and end the still-open connection without any
                // help from the client.
                server.StopListening();

                Assert.Null(server.Endpoint);
                Assert.True(factory.Last.Completion.Wait(5000));
                Assert.True(server.Closed.Wait(5000));
            }

            server.Dispose();
        }

        [Fact]
        public void StartingWithoutAFactoryIsRefused()
        {
            using (var server = new SocketServer())
            {
                // Listening needs Initialize to have supplied a connection handler factory first;
                // this server never got one.
                Assert.Throws<InvalidOperationException>(() => server.StartListening(new IPEndPoint(IPAddress.Loopback, 0)));
            }
        }

        [Fact]
        public unsafe void DigestsOfMemoryMatchTheKnownValues()
        {
            var data = System.Text.Encoding.ASCII.GetBytes("abc");
            var md5 = new byte[16];
            // The arrays are pinned so their addresses stay fixed while the native-pointer
            // overload reads 3 bytes and writes a 16-byte digest.
            fixed (byte* source = data)
            fixed (byte* target = md5)
            {
                HashAlgorithms.CalculateMD5Hash((IntPtr)source, 3, (IntPtr)target, 16);
            }

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", BitConverter.ToString(md5).Replace("-", string.Empty).ToLowerInvariant());

            using (var algorithms = new HashAlgorithmsFactory().Create())
            {
                // Adler-32 is computed over the same three bytes through the instance created by
                // the factory.
                Assert.Equal(0x024d0127u, algorithms.CalculateAdler32(data, 0, 3));
            }
        }
    }
}
