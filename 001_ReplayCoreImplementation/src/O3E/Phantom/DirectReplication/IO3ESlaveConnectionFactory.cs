/*
 * Opens a slave connection to an address and port for a given master connection Guid and server
 * type, taking a cancellation token.
 */
using System.Net;
using System.Threading;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3ESlaveConnectionFactory
    {
        IO3ESlaveConnection Create(IPAddress address, int port, CancellationToken cancellationToken, System.Guid masterConnectionId, O3EServerType serverType);
    }
}
