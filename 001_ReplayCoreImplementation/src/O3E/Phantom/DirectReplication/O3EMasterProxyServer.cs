/*
 * Runs three socket servers, one each for OST, O3E and replication traffic, and relays packets
 * between their client connections and a remote side. Request packets that arrive on any
 * connection are logged and re-raised through NewDataPacketHasCame, while response packets given
 * to HandleRemoteDataPacket are routed to the connection whose Id equals the header's
 * ConnectionId. The constructor creates the servers and subscribes to them, Start picks ports and
 * begins listening, and Dispose unsubscribes, stops and disposes them. Each new connection gets
 * the configured socket timeouts and a packet subscription, which is removed again when it closes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Replay.Common.Containers.Implementation.Memory;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public class O3EMasterProxyServer : IO3EMasterProxyServer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Needs a subscriber: when a request packet arrives and none is attached,
        /// OnNewDataPacketHasCame throws.
        /// </summary>
        public event EventHandler<O3EConnectionEventArgs> NewDataPacketHasCame;

        /// <summary>
        /// Raised with only Connection set; DataPacket stays null.
        /// </summary>
        public event EventHandler<O3EConnectionEventArgs> ConnectionHasBeenClosed;

        /// <summary>
        /// Start overwrites the port values here with the ports actually used.
        /// </summary>
        public O3EMasterProxyServerConfiguration Configuration { get; private set; }

        public O3EMasterProxyServer(O3EMasterProxyServerConfiguration configuration, IO3EMasterConnectionFactory masterConnectionFactory)
        {
            Configuration = configuration;

            _masterConnectionFactory = masterConnectionFactory;

            // Servers must exist before their events can be subscribed to, so this order is
            // required.
            CreateServers();
            SubscribeServerEvents();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws InvalidOperationException when no open connection has the header's ConnectionId.
        /// A packet with an error status is still forwarded after the warning. This overload does
        /// not dispose the packet.
        /// </summary>
        public unsafe void HandleRemoteDataPacket(O3EDataPacket dataPacket)
        {
            var connection = FindConnectionById(dataPacket.PacketHeader->ConnectionId);
            if (connection == null)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot find connection '{0}'. Probably it was closed or never existed", dataPacket.PacketHeader->ConnectionId));

            // The op code byte is named using the ServerType stored in the packet header.
            var opCodeString = ExtractEnumOpCodeStringFromServerType(dataPacket.PacketHeader->MessageHeader.OpCode, dataPacket.PacketHeader->ServerType);
            _logger.Trace("New RESPONSE data packed with op-code '{0}' has came from '{1}:{2}'", opCodeString, dataPacket.PacketHeader->RemoteEndPoint.IpAddress(),
                dataPacket.PacketHeader->RemoteEndPoint.Port);
            WarnIfPacketHasErrorStatus(dataPacket);

            connection.HandleRemoteDataPacket(dataPacket);
        }

        public void HandleRemoteDataPacket(Stream dataStream)
        {
            // The packet, and with it its buffer, is disposed as soon as the connection's
            // HandleRemoteDataPacket returns.
            using (var dataPacket = O3EDataPacketHelper.StreamToDataPacket(dataStream, new MemoryAllocator()))
            {
                HandleRemoteDataPacket(dataPacket);
            }
        }

        public void Start()
        {
            // Listening begins only here, not in the constructor.
            StartServers();
        }

        private static unsafe void WarnIfPacketHasErrorStatus(O3EDataPacket dataPacket)
        {
            // Any status other than Success is logged as a warning and nothing else.
            var status = (ErrorCode) dataPacket.PacketHeader->MessageHeader.Status;
            if (status != ErrorCode.Success)
            {
                var opCodeString = ExtractEnumOpCodeStringFromServerType(dataPacket.PacketHeader->MessageHeader.OpCode, dataPacket.PacketHeader->ServerType);
                _logger.Warn("Data packet with op-code '{0}' contains error status '{1}'", opCodeString, status);
            }
        }

        /// <summary>
        /// Event handlers are removed before the servers stop, so closures the servers report after
        /// this point do not raise ConnectionHasBeenClosed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    UnsubscribeServerEvents();
                    DisposeServers();

                    _disposed = true;
                }
            }
        }

        private void CreateServers()
        {
            // All three servers are initialized with the same connection factory and differ only
            // in their server type.
            _ostServer = new O3EMasterSocketServer(O3EServerType.Ost);
            _o3eServer = new O3EMasterSocketServer(O3EServerType.O3E);
            _replicationServer = new O3EMasterSocketServer(O3EServerType.Replication);

            _ostServer.Initialize(_masterConnectionFactory);
            _o3eServer.Initialize(_masterConnectionFactory);
            _replicationServer.Initialize(_masterConnectionFactory);
        }

        private void SubscribeServerEvents()
        {
            // One handler pair serves all three servers; the sender is ignored because the
            // arguments carry the connection.
            _ostServer.ConnectionCreated += OnConnectionCreated;
            _o3eServer.ConnectionCreated += OnConnectionCreated;
            _replicationServer.ConnectionCreated += OnConnectionCreated;

            _ostServer.ConnectionClosed += OnConnectionClosed;
            _o3eServer.ConnectionClosed += OnConnectionClosed;
            _replicationServer.ConnectionClosed += OnConnectionClosed;
        }

        private void UnsubscribeServerEvents()
        {
            _ostServer.ConnectionCreated -= OnConnectionCreated;
            _o3eServer.ConnectionCreated -= OnConnectionCreated;
            _replicationServer.ConnectionCreated -= OnConnectionCreated;

            _ostServer.ConnectionClosed -= OnConnectionClosed;
            _o3eServer.ConnectionClosed -= OnConnectionClosed;
            _replicationServer.ConnectionClosed -= OnConnectionClosed;
        }

        private void OnConnectionCreated(object sender, O3EConnectionEventArgs replicationConnectionEventArgs)
        {
            // The cast throws if a server reports a connection that is not an
            // IO3EMasterConnection.
            var connection = (IO3EMasterConnection)replicationConnectionEventArgs.Connection;
            ConfigureConnection(connection);

            // Timeouts are applied before the packet subscription is added.
            connection.NewDataPacketHasCame += OnNewDataPacketHasCame;

            _logger.Debug("New socket connection has been created. Local endpoint: {0}:{1}, remote endpoint: {2}:{3}", connection.LocalEndPoint.IpAddress(),
                connection.LocalEndPoint.Port, connection.RemoteEndPoint.IpAddress(), connection.RemoteEndPoint.Port);
        }

        private void OnConnectionClosed(object sender, O3EConnectionEventArgs replicationConnectionEventArgs)
        {
            var connection = (IO3EMasterConnection)replicationConnectionEventArgs.Connection;

            // Unsubscribing here balances the subscription made in OnConnectionCreated.
            connection.NewDataPacketHasCame -= OnNewDataPacketHasCame;

            _logger.Debug("Socket connection has been closed. Local endpoint: {0}:{1}, remote endpoint: {2}:{3}", connection.LocalEndPoint.IpAddress(),
                connection.LocalEndPoint.Port, connection.RemoteEndPoint.IpAddress(), connection.RemoteEndPoint.Port);

            if (ConnectionHasBeenClosed != null)
                ConnectionHasBeenClosed(this, new O3EConnectionEventArgs() { Connection = connection });
        }

        /// <summary>
        /// Unlike the response path, this names the op code by the connection's ServerType rather
        /// than the header's.
        /// </summary>
        private unsafe void OnNewDataPacketHasCame(object sender, O3EConnectionEventArgs replicationConnectionEventArgs)
        {
            var opCodeString = ExtractEnumOpCodeStringFromServerType(replicationConnectionEventArgs.DataPacket.PacketHeader->MessageHeader.OpCode,
                replicationConnectionEventArgs.Connection.ServerType);
            _logger.Trace("New REQUEST data packed with op-code '{0}' has came from '{1}:{2}'", opCodeString,
                replicationConnectionEventArgs.DataPacket.PacketHeader->RemoteEndPoint.IpAddress(),
                replicationConnectionEventArgs.DataPacket.PacketHeader->RemoteEndPoint.Port);

            if (NewDataPacketHasCame != null)
                NewDataPacketHasCame(this, replicationConnectionEventArgs);
            else
            {
                // The exception propagates into the connection that raised the packet event.
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "No handler was found for event {0}. This is not good as for data packets are not handled.", "NewDataPacketHasCame"));
            }
        }

        /// <summary>
        /// For example, the byte 3 on the OST server is rendered as OstOpCodes value 3's name, or
        /// as "3" if no such member exists; an unknown server type throws.
        /// </summary>
        private static string ExtractEnumOpCodeStringFromServerType(byte code, O3EServerType serverType)
        {
            if (serverType == O3EServerType.Ost)
                return ((OstOpCodes)code).ToString();
            if (serverType == O3EServerType.O3E)
                return ((O3ERemoteOpCodes)code).ToString();
            if (serverType == O3EServerType.Replication)
                return ((ReplicationOpCodes)code).ToString();

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unexpected server type'{0}'", serverType));
        }

        private void DisposeServers()
        {
            // All servers stop listening before any is disposed, and the fields are cleared
            // afterwards, so Start and HandleRemoteDataPacket cannot be used after Dispose.
            _ostServer.StopListening();
            _o3eServer.StopListening();
            _replicationServer.StopListening();

            _logger.Info("OST/O3E/Replication servers stopped");

            _ostServer.Dispose();
            _o3eServer.Dispose();
            _replicationServer.Dispose();

            _ostServer = null;
            _o3eServer = null;
            _replicationServer = null;
        }

        private void StartServers()
        {
            // The configured port is only a suggestion; for example, if it is 10011 and the helper
            // returns 10012, Configuration.OstPort becomes 10012 and the server listens there on
            // all interfaces.
            Configuration.OstPort = FindFreePort(Configuration.OstPort);
            _ostServer.StartListening(new IPEndPoint(IPAddress.Any, (int)Configuration.OstPort));
			_logger.Info("OST server started on port '{0}'", Configuration.OstPort);

            Configuration.O3EPort = FindFreePort(Configuration.O3EPort);
            _o3eServer.StartListening(new IPEndPoint(IPAddress.Any, (int)Configuration.O3EPort));
			_logger.Info("O3E server started on port '{0}'", Configuration.O3EPort);

            Configuration.ReplicationPort = FindFreePort(Configuration.ReplicationPort);
            _replicationServer.StartListening(new IPEndPoint(IPAddress.Any, (int)Configuration.ReplicationPort));

			_logger.Info("Replication server started on port '{0}'", Configuration.ReplicationPort);
        }

        private void ConfigureConnection(IO3EMasterConnection replicationConnection)
        {
            // These timeouts default to TimeSpan.MaxValue in the configuration.
            replicationConnection.Socket.ReadTimeout = Configuration.ReadTimeout;
            replicationConnection.Socket.WriteTimeout = Configuration.WriteTimeout;
        }

        private IO3EMasterConnection FindConnectionById(Guid connectionId)
        {
            var servers = new[] { _ostServer, _o3eServer, _replicationServer };
            // SingleOrDefault returns null when no connection matches and throws if more than one
            // connection shares the Id.
            var connection = servers.SelectMany(x => x.Connections).SingleOrDefault(x => x.Id == connectionId);

            return connection;
        }

        private static uint FindFreePort(uint suggestedPort)
        {
            return NetworkHelper.GetNextAvailablePortStatic(suggestedPort);
        }

        /// <summary>
        /// These fields are not readonly because DisposeServers sets them to null.
        /// </summary>
        private IO3EMasterSocketServer _ostServer;
        private IO3EMasterSocketServer _o3eServer;
        private IO3EMasterSocketServer _replicationServer;
        private readonly IO3EMasterConnectionFactory _masterConnectionFactory;

        private bool _disposed;
    }
}
