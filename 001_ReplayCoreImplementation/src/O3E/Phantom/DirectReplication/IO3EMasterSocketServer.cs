/*
 * A socket server that lists its current master connections and raises an event as each connection
 * is created or closed.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Sockets;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public interface IO3EMasterSocketServer : ISocketServer
    {
        event EventHandler<O3EConnectionEventArgs> ConnectionCreated;
        event EventHandler<O3EConnectionEventArgs> ConnectionClosed;
        IEnumerable<IO3EMasterConnection> Connections { get; }
    }
}
