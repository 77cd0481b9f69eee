/*
 * Builds a master connection for each accepted socket, sharing the factory's buffer service and
 * memory allocator across connections while giving each its own hash algorithm instance.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Threading;
using Replay.Common.Contracts.Sockets;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Core.Contracts.Buffers;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public class O3EMasterConnectionFactory : IO3EMasterConnectionFactory
    {
        private readonly IBufferService _bufferService;
        private readonly IHashAlgorithmsFactory _hashAlgorithmsFactory;
        private readonly IMemoryAllocator _memoryAllocator;

        public O3EMasterConnectionFactory(IBufferService bufferService, IHashAlgorithmsFactory hashAlgorithmsFactory, IMemoryAllocator memoryAllocator)
        {
            _bufferService = bufferService;
            _hashAlgorithmsFactory = hashAlgorithmsFactory;
            _memoryAllocator = memoryAllocator;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is factory method")]
        public ISocketConnectionHandler HandleConnection(CancellationToken cancellationToken, ISocket socket)
        {
            // The fresh Guid becomes the connection Id, which the proxy server later matches
            // against a response packet's ConnectionId.
            var id = System.Guid.NewGuid();
            var connection = new O3EMasterConnection(_bufferService, _memoryAllocator, cancellationToken, socket, _hashAlgorithmsFactory.Create(), id);
            // Handling starts before the handler is returned, so the connection can already be
            // processing data when the caller receives it.
            connection.StartHandlingConnection();

            return connection;
        }
    }
}
