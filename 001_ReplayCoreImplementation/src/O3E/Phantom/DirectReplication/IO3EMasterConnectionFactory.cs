using Replay.Common.Contracts.Sockets;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Makes an <see cref="O3EMasterConnection"/> for each connection the master socket servers
    /// accept, and starts it.
    /// </summary>
    public interface IO3EMasterConnectionFactory : ISocketConnectionHandlerFactory
    {
    }
}
