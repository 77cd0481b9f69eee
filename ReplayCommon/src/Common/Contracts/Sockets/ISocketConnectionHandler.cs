using System;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>Serves one accepted connection until it closes.</summary>
    public interface ISocketConnectionHandler : IDisposable
    {
        ISocket Socket { get; }

        /// <summary>Ends when the connection is over: closed by either side, cancelled, or failed.</summary>
        Task Completion { get; }
    }
}
