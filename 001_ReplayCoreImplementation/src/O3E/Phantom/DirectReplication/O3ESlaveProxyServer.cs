/*
 * Sends each relayed packet over a slave connection picked by the connection id in the packet
 * header. The first packet for an id opens the connection, to the port that the header's server
 * type selects in the configuration. Later packets with that id reuse it, whatever their server
 * type. One lock guards the dictionary and also serializes the opening of connections.
 * CloseConnection and Dispose take connections out under the lock and dispose them outside it.
 * Every connection gets the token of one cancellation source, which Dispose cancels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Slave side of direct replication: each packet that the master's proxy relays is sent over a connection to the
    /// slave's O3E server of the packet's server type, one connection per master connection id, and the slave's reply
    /// is handed back.
    /// </summary>
    public class O3ESlaveProxyServer : IO3ESlaveProxyServer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IPAddress _slaveAddress;
        private readonly IO3ESlaveConnectionFactory _slaveConnectionFactory;
        /// <summary>
        /// Keyed by master connection id. Each entry belongs to this server until CloseConnection
        /// or Dispose removes and disposes it.
        /// </summary>
        private readonly Dictionary<Guid, IO3ESlaveConnection> _connections = new Dictionary<Guid, IO3ESlaveConnection>();
        private readonly object _connectionsLock = new object();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _disposed;

        public O3ESlaveProxyServer(IPAddress slaveAddress, IO3ESlaveConnectionFactory slaveConnectionFactory, O3ESlaveProxyServerConfiguration configuration)
        {
            if (slaveAddress == null)
                throw new ArgumentNullException("slaveAddress");
            if (slaveConnectionFactory == null)
                throw new ArgumentNullException("slaveConnectionFactory");

            _slaveAddress = slaveAddress;
            _slaveConnectionFactory = slaveConnectionFactory;
            // A null configuration falls back to the defaults of O3ESlaveProxyServerConfiguration.
            Configuration = configuration ?? new O3ESlaveProxyServerConfiguration();
        }

        public O3ESlaveProxyServerConfiguration Configuration { get; private set; }

        public unsafe O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket)
        {
            if (dataPacket == null)
                throw new ArgumentNullException("dataPacket");

            // PacketHeader is a pointer into the packet, so reading its fields needs the unsafe
            // context.
            var connection = GetOrCreateConnection(dataPacket.PacketHeader->ConnectionId, dataPacket.PacketHeader->ServerType);
            return connection.HandleRemoteDataPacketAndGetResponse(dataPacket);
        }

        public Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream)
        {
            // The stream form builds a packet from the stream and handles it like any other
            // packet. The request packet and the response packet are disposed before this method
            // returns, and a null response gives null.
            using (var dataPacket = O3EDataPacketHelper.StreamToDataPacket(dataStream, new Common.Containers.Implementation.Memory.MemoryAllocator()))
            {
                using (var response = HandleRemoteDataPacketAndGetResponse(dataPacket))
                {
                    if (response == null)
                        return null;
                    // The packet's stream reads its buffer, which goes with the packet: the reply is copied out.
                    var result = new MemoryStream();
                    using (var responseStream = O3EDataPacketHelper.DataPacketToStream(response))
                    {
                        responseStream.CopyTo(result);
                    }
                    // The copy is rewound so the caller reads the reply from its first byte.
                    result.Position = 0;
                    return result;
                }
            }
        }

        public void CloseConnection(Guid connectionId)
        {
            IO3ESlaveConnection connection;
            lock (_connectionsLock)
            {
                if (!_connections.TryGetValue(connectionId, out connection))
                {
                    _logger.Debug("Connection '{0}' is not open on the slave side; nothing to close", connectionId);
                    return;
                }
                // The entry is removed under the lock, but disposing happens outside it, so other
                // callers do not wait on that dispose. An unknown id is only logged.
                _connections.Remove(connectionId);
            }
            connection.Dispose();
            _logger.Debug("Slave connection '{0}' closed", connectionId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Closing the others goes on")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // The shared token is cancelled before any connection is disposed.
                _cancellationTokenSource.Cancel();
                List<IO3ESlaveConnection> connections;
                lock (_connectionsLock)
                {
                    connections = _connections.Values.ToList();
                    _connections.Clear();
                    // The flag is set under the same lock that GetOrCreateConnection checks. This
                    // way no connection can be added after the snapshot is taken and then be left
                    // undisposed.
                    _disposed = true;
                }
                foreach (var connection in connections)
                {
                    // A connection that fails to dispose is logged, and the remaining ones are
                    // still disposed.
                    try
                    {
                        connection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnException(ex, "Failed to close slave connection '{0}'", connection.Id);
                    }
                }
                _cancellationTokenSource.Dispose();
            }
        }

        private IO3ESlaveConnection GetOrCreateConnection(Guid masterConnectionId, O3EServerType serverType)
        {
            lock (_connectionsLock)
            {
                // After Dispose, any packet, new id or known id, throws here.
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);

                IO3ESlaveConnection connection;
                if (_connections.TryGetValue(masterConnectionId, out connection))
                    return connection;

                var port = GetPort(serverType);
                _logger.Debug("Opening slave connection for master connection '{0}' to {1}:{2} ({3})", masterConnectionId, _slaveAddress, port, serverType);
                // The connect happens while the lock is held, so packets for every id wait until
                // it completes. If the factory throws, nothing is added to the dictionary.
                connection = _slaveConnectionFactory.Create(_slaveAddress, (int)port, _cancellationTokenSource.Token, masterConnectionId, serverType);
                // Only a connection that exposes a socket gets the configured read and write
                // timeouts.
                if (connection.Socket != null)
                {
                    connection.Socket.ReadTimeout = Configuration.ReadTimeout;
                    connection.Socket.WriteTimeout = Configuration.WriteTimeout;
                }
                _connections.Add(masterConnectionId, connection);
                return connection;
            }
        }

        private uint GetPort(O3EServerType serverType)
        {
            switch (serverType)
            {
                case O3EServerType.Ost:
                    return Configuration.OstPort;
                case O3EServerType.O3E:
                    return Configuration.O3EPort;
                case O3EServerType.Replication:
                    return Configuration.ReplicationPort;
                default:
                    // A server type outside the three known ones throws before any connection is
                    // attempted.
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unexpected server type '{0}'", serverType));
            }
        }
    }
}
