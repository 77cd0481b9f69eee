using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.Sockets;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Opens the TCP connection from the slave proxy to the slave's O3E server (the port of the server type).
    /// </summary>
    public class O3ESlaveConnectionFactory : IO3ESlaveConnectionFactory
    {
        private const int SocketSendReceiveBufferSize = 10 * 1024 * 1024; // 10 MB

        private readonly IMemoryAllocator _memoryAllocator;

        public O3ESlaveConnectionFactory(IMemoryAllocator memoryAllocator)
        {
            _memoryAllocator = memoryAllocator;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The connection owns the socket")]
        public IO3ESlaveConnection Create(IPAddress address, int port, CancellationToken cancellationToken, Guid masterConnectionId, O3EServerType serverType)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                using (cancellationToken.Register(socket.Close))
                {
                    socket.Connect(address, port);
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (Exception)
            {
                socket.Close();
                throw;
            }

            var tcpSocket = new TcpSocket(socket)
            {
                NoDelay = true,
                ReceiveBufferSize = SocketSendReceiveBufferSize,
                SendBufferSize = SocketSendReceiveBufferSize
            };
            return new O3ESlaveConnection(tcpSocket, _memoryAllocator, masterConnectionId, serverType);
        }
    }
}
