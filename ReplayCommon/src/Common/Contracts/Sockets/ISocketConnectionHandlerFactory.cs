using System.Threading;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>Makes the handler of an accepted connection and starts it.</summary>
    public interface ISocketConnectionHandlerFactory
    {
        /// <param name="cancellationToken">Cancelled when the server stops; the handler then ends.</param>
        ISocketConnectionHandler HandleConnection(CancellationToken cancellationToken, ISocket socket);
    }
}
