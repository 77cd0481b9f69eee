namespace Replay.Core.Implementation.ReplayEngine
{
    using System.Collections.Generic;
    using System.Linq;
    using Common.Implementation.Sockets;
    using Replay.Core.Contracts.ReplayEngine;
    using Replay.Logging;

    /// <summary>
    /// The Replay Engine's listening socket: every accepted connection is served by a Replay
    /// Engine connection handler until the client disconnects.
    /// </summary>
    public class ReplayEngineSocketServer : SocketServer, IReplayEngineSocketServer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The connections being served now.
        /// </summary>
        public IEnumerable<IReplayEngineConnection> GetCurrentReplayEngineConnections()
        {
            return Handlers.OfType<IReplayEngineConnection>().ToList();
        }

        protected override void OnConnectionCreated(Common.Contracts.Sockets.ISocketConnectionHandler handler)
        {
            base.OnConnectionCreated(handler);
            _logger.Debug("Replay Engine connection from {0} opened", handler.Socket.RemoteEndPoint);
        }

        protected override void OnConnectionClosed(Common.Contracts.Sockets.ISocketConnectionHandler handler)
        {
            base.OnConnectionClosed(handler);
            _logger.Debug("Replay Engine connection from {0} closed", handler.Socket.RemoteEndPoint);
        }
    }
}
