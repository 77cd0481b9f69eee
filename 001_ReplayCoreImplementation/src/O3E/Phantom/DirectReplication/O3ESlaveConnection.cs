/*
 * Relays one master connection's request packets to a slave O3E server over a socket and returns
 * each reply as a packet. The constructor records the connection id and server type, packs both
 * end points as 32-bit addresses, and tunes the socket. HandleRemoteDataPacketAndGetResponse
 * checks that the packet belongs to this connection. Then, under a lock, it writes the header, the
 * optional hash and the payload, and reads one response. The Stream overload converts to a packet
 * and back around that call. After Dispose closes the socket, further relays throw
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Contracts.Sockets;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Connection of the slave proxy to one of the slave's O3E servers: each request packet relayed from the master
    /// is written to the server as it came (header, hash, payload), and the server's reply is read back as a packet
    /// of the same master connection.
    /// </summary>
    public class O3ESlaveConnection : IO3ESlaveConnection
    {
        private const int SocketSendReceiveBufferSize = 10 * 1024 * 1024; // 10 MB

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// This is the eight ASCII bytes of the tag read as one ulong in machine byte order.
        /// ReadResponse compares each reply header's Magic with it.
        /// </summary>
        private static readonly ulong _expectedResponseMagic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes("OCARPCRS"), 0);

        private readonly IMemoryAllocator _memoryAllocator;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Serializes whole exchanges: a request is written and its reply read before another
        /// caller can write, so on the shared socket a reply cannot be read by the wrong caller.
        /// </summary>
        private readonly object _exchangeLock = new object();
        private bool _disposed;

        public O3ESlaveConnection(ISocket socket, IMemoryAllocator memoryAllocator, CancellationToken cancellationToken, Guid masterConnectionId, O3EServerType serverType)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            Socket = socket;
            _memoryAllocator = memoryAllocator;
            _cancellationToken = cancellationToken;
            Id = masterConnectionId;
            ServerType = serverType;
            LocalEndPoint = new SerializableIpEndPoint { Address = BitConverter.ToUInt32(socket.LocalEndPoint.Address.GetAddressBytes(), 0), Port = socket.LocalEndPoint.Port };
            RemoteEndPoint = new SerializableIpEndPoint { Address = BitConverter.ToUInt32(socket.RemoteEndPoint.Address.GetAddressBytes(), 0), Port = socket.RemoteEndPoint.Port };

            // Turning NoDelay on sends the small header and hash writes at once instead of holding
            // them back to coalesce with later data.
            socket.NoDelay = true;
            socket.KeepAlive = false;
            socket.ReceiveBufferSize = SocketSendReceiveBufferSize;
            socket.SendBufferSize = SocketSendReceiveBufferSize;
        }

        public Guid Id { get; private set; }

        public ISocket Socket { get; private set; }

        public SerializableIpEndPoint LocalEndPoint { get; private set; }

        public SerializableIpEndPoint RemoteEndPoint { get; private set; }

        public O3EServerType ServerType { get; private set; }

        public unsafe O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket)
        {
            if (dataPacket == null)
                throw new ArgumentNullException("dataPacket");
            // This is checked before the lock, so a packet routed to the wrong slave connection is
            // rejected without waiting on or touching the socket.
            if (dataPacket.PacketHeader->ConnectionId != Id)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The data packet is for connection '{0}' but current connection is '{1}'",
                    dataPacket.PacketHeader->ConnectionId, Id));

            lock (_exchangeLock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                // This is checked inside the lock, so a caller that waited for the lock still
                // stops if cancellation was requested meanwhile.
                _cancellationToken.ThrowIfCancellationRequested();

                _logger.Trace("Relaying data packet with op-code '{0}' and payload length '{1}' to {2}:{3}",
                    dataPacket.PacketHeader->MessageHeader.OpCode, dataPacket.PacketHeader->MessageHeader.PayloadLength, RemoteEndPoint.IpAddress(), RemoteEndPoint.Port);

                // The order is header, then the hash only when HeaderLength says the header is
                // extended, then the payload. This is the same layout ReadResponse expects back
                // from the server.
                WriteData(dataPacket.ContentBuffer.Ptr, sizeof(RpcMessageHeader));
                if (dataPacket.PacketHeader->MessageHeader.HeaderLength > sizeof(RpcMessageHeader))
                    WriteData(IntPtr.Add(dataPacket.ContentBuffer.Ptr, sizeof(RpcMessageHeader)), sizeof(RpcHashValue));
                // WriteData returns at once for a zero length or null pointer, so an empty payload
                // sends nothing.
                WriteData(dataPacket.PayloadPtr, (int)dataPacket.PacketHeader->MessageHeader.PayloadLength);

                // The reply is read while the lock is still held; the caller owns the returned
                // packet and must dispose it.
                return ReadResponse();
            }
        }

        public Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream)
        {
            using (var dataPacket = O3EDataPacketHelper.StreamToDataPacket(dataStream, _memoryAllocator))
            using (var response = HandleRemoteDataPacketAndGetResponse(dataPacket))
            {
                // The packet's stream reads its buffer, which goes with the packet: the reply is copied out.
                var result = new MemoryStream();
                using (var responseStream = O3EDataPacketHelper.DataPacketToStream(response))
                {
                    responseStream.CopyTo(result);
                }
                // The stream is rewound so the caller reads the reply from its first byte.
                result.Position = 0;
                return result;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls close the socket only once.
            if (disposing && !_disposed)
            {
                _disposed = true;
                Socket.Close();
                Socket.Dispose();
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed by client code")]
        private unsafe O3EDataPacket ReadResponse()
        {
            RpcMessageHeader header;
            // ReceiveExactly fills the fixed-size header directly into the stack struct through
            // its address.
            Socket.ReceiveExactly((IntPtr)(&header), sizeof(RpcMessageHeader), SocketFlags.None);

            // A reply must carry the expected magic and have bit 0x0002 set; otherwise the bytes
            // on the socket are not a response and reading stops.
            if (header.Magic != _expectedResponseMagic || (header.IsReqIsResIsMsgReserved & 0x0002) == 0)
                throw new InvalidOperationException("Expected response packet from the slave server, but got something else");
            // Only two header sizes are accepted: the bare header, or the header plus one hash
            // value. Any other length leaves no way to know where the payload starts.
            if (header.HeaderLength != sizeof(RpcMessageHeader) && header.HeaderLength != sizeof(RpcMessageHeader) + sizeof(RpcHashValue))
                throw new InvalidOperationException("Unexpected data packet header length");

            // The packet's payload space is allocated before reading, so the payload can be
            // received straight into it through PayloadPtr.
            var dataPacket = new O3EDataPacket(ref header, (int)header.PayloadLength, _memoryAllocator);
            try
            {
                if (header.HeaderLength > sizeof(RpcMessageHeader))
                {
                    RpcHashValue hashValue;
                    Socket.ReceiveExactly((IntPtr)(&hashValue), sizeof(RpcHashValue), SocketFlags.None);
                    dataPacket.PacketHeader->MessageHashValue = hashValue;
                }
                if (header.PayloadLength > 0)
                    Socket.ReceiveExactly(dataPacket.PayloadPtr, (int)header.PayloadLength, SocketFlags.None);

                // The server's reply carries no routing data, so this connection's id, end points
                // and type are written in to route the packet back to the same master connection.
                dataPacket.PacketHeader->ConnectionId = Id;
                dataPacket.PacketHeader->LocalEndPoint = LocalEndPoint;
                dataPacket.PacketHeader->RemoteEndPoint = RemoteEndPoint;
                dataPacket.PacketHeader->ServerType = ServerType;
                dataPacket.PacketHeader->CloseConnectionRequest = false;
                return dataPacket;
            }
            catch (Exception)
            {
                // Frees the allocated packet if a receive fails before the caller takes ownership.
                dataPacket.Dispose();
                throw;
            }
        }

        private void WriteData(IntPtr data, int dataLength)
        {
            if (data == IntPtr.Zero || dataLength == 0)
                return;

            var totalSent = 0;
            while (totalSent < dataLength)
            {
                // Send may accept fewer bytes than asked, so the loop resends the rest from the
                // offset. For example, if 100 of 250 bytes are sent, the next call sends 150 bytes
                // from data+100.
                var bytesSent = Socket.Send(IntPtr.Add(data, totalSent), dataLength - totalSent, SocketFlags.None);
                // A zero or negative count ends the loop, and the shortfall check below then
                // throws.
                if (bytesSent <= 0)
                    break;
                totalSent += bytesSent;
            }

            if (totalSent != dataLength)
                throw new InvalidOperationException("Cannot write data packet to the slave server");
        }
    }
}
