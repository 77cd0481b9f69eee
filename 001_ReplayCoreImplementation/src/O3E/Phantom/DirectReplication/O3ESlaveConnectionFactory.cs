/*
 * Connects a TCP stream socket to the given address and port and wraps it into a slave connection,
 * together with the shared memory allocator, the cancellation token, the master connection id and
 * the server type. If connecting or wrapping throws, the socket is closed and the exception is
 * rethrown, so the caller gets either a working connection or no open socket.
 */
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
    /// Opens the TCP connection of the slave proxy to a server of the slave.
    /// </summary>
    public class O3ESlaveConnectionFactory : IO3ESlaveConnectionFactory
    {
        private readonly IMemoryAllocator _memoryAllocator;

        public O3ESlaveConnectionFactory(IMemoryAllocator memoryAllocator)
        {
            _memoryAllocator = memoryAllocator;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is factory method")]
        public IO3ESlaveConnection Create(IPAddress address, int port, CancellationToken cancellationToken, Guid masterConnectionId, O3EServerType serverType)
        {
            // A token that is already cancelled stops the call before any socket exists, so there
            // is nothing to close.
            cancellationToken.ThrowIfCancellationRequested();
            // The socket takes its address family from the address, so IPv4 and IPv6 addresses
            // both work.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(new IPEndPoint(address, port));
                return new O3ESlaveConnection(new TcpSocket(socket), _memoryAllocator, cancellationToken, masterConnectionId, serverType);
            }
            catch (Exception)
            {
                socket.Close();
                throw;
            }
        }
    }
}
