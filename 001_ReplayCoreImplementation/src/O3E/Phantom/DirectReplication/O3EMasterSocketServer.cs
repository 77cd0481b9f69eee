/*
 * Listens for one server type's connections on the master side. Each accepted handler that is an
 * IO3EMasterConnection is stamped with this listener's ServerType, and then ConnectionCreated is
 * raised. ConnectionClosed is raised when that handler closes. Handlers of any other type pass
 * through without either event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Sockets;
using Replay.Common.Implementation.Sockets;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// The master's listener for one O3E server type (OST, O3E or replication): marks each
    /// connection with that type and reports it opening and closing.
    /// </summary>
    public class O3EMasterSocketServer : SocketServer, IO3EMasterSocketServer
    {
        public O3EMasterSocketServer(O3EServerType serverType)
        {
            ServerType = serverType;
        }

        public event EventHandler<O3EConnectionEventArgs> ConnectionCreated;

        public event EventHandler<O3EConnectionEventArgs> ConnectionClosed;

        public O3EServerType ServerType { get; }

        /// <summary>
        /// ToList materializes the filtered handlers at the moment of the call, so the returned
        /// sequence does not change as connections come and go later.
        /// </summary>
        public IEnumerable<IO3EMasterConnection> Connections => Handlers.OfType<IO3EMasterConnection>().ToList();

        protected override void OnConnectionCreated(ISocketConnectionHandler handler)
        {
            if (handler is IO3EMasterConnection connection)
            {
                // The type is set before the event fires, so subscribers already see it on the
                // connection.
                connection.ServerType = ServerType;
                ConnectionCreated?.Invoke(this, new O3EConnectionEventArgs { Connection = connection });
            }
        }

        protected override void OnConnectionClosed(ISocketConnectionHandler handler)
        {
            if (handler is IO3EMasterConnection connection)
            {
                ConnectionClosed?.Invoke(this, new O3EConnectionEventArgs { Connection = connection });
            }
        }
    }
}
