using System;
using System.Net;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>
    /// Listens on one TCP end point and hands every accepted connection to the factory given to
    /// <see cref="Initialize"/>.
    /// </summary>
    public interface ISocketServer : IDisposable
    {
        /// <summary>Where the server listens; null when it does not.</summary>
        IPEndPoint Endpoint { get; }

        void Initialize(ISocketConnectionHandlerFactory connectionHandlerFactory);

        /// <exception cref="InvalidOperationException">Initialize was not called, or the server already listens.</exception>
        void StartListening(IPEndPoint endPoint);

        /// <summary>Stops accepting and ends the open connections. Does nothing when not listening.</summary>
        void StopListening();

        /// <summary>Listens on the new end point instead; open connections stay.</summary>
        void ChangeListeningEndPoint(IPEndPoint endPoint);
    }
}
