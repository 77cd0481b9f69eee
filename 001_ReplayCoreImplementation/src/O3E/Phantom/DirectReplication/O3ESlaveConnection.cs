using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Contracts.Sockets;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// Slave side of one master connection in direct replication: a TCP connection to the slave's O3E server of one
    /// server type. Each request packet relayed from the master is written to the server as it came (header, hash,
    /// payload) and the server's response packet is read back and tagged with the master connection it belongs to.
    /// </summary>
    public sealed class O3ESlaveConnection : IO3ESlaveConnection
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly int _messageHeaderSize = Marshal.SizeOf(typeof(RpcMessageHeader));
        private static readonly int _hashSize = Marshal.SizeOf(typeof(RpcHashValue));

        private readonly IMemoryAllocator _memoryAllocator;
        private readonly object _requestLock = new object();
        private bool _disposed;

        public O3ESlaveConnection(ISocket socket, IMemoryAllocator memoryAllocator, Guid masterConnectionId, O3EServerType serverType)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            Socket = socket;
            _memoryAllocator = memoryAllocator;
            Id = masterConnectionId;
            ServerType = serverType;
            LocalEndPoint = new SerializableIpEndPoint { Address = BitConverter.ToUInt32(socket.LocalEndPoint.Address.GetAddressBytes(), 0), Port = socket.LocalEndPoint.Port };
            RemoteEndPoint = new SerializableIpEndPoint { Address = BitConverter.ToUInt32(socket.RemoteEndPoint.Address.GetAddressBytes(), 0), Port = socket.RemoteEndPoint.Port };
        }

        public Guid Id { get; private set; }

        public ISocket Socket { get; private set; }

        public SerializableIpEndPoint LocalEndPoint { get; private set; }

        public SerializableIpEndPoint RemoteEndPoint { get; private set; }

        public O3EServerType ServerType { get; private set; }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The response is disposed by the caller")]
        public unsafe O3EDataPacket HandleRemoteDataPacketAndGetResponse(O3EDataPacket dataPacket)
        {
            if (dataPacket == null)
                throw new ArgumentNullException("dataPacket");

            lock (_requestLock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);

                var header = dataPacket.PacketHeader->MessageHeader;
                WriteData(dataPacket.ContentBuffer.Ptr, _messageHeaderSize);
                if (header.HeaderLength > _messageHeaderSize)
                    WriteData(IntPtr.Add(dataPacket.ContentBuffer.Ptr, _messageHeaderSize), _hashSize);
                WriteData(dataPacket.PayloadPtr, (int)header.PayloadLength);

                RpcMessageHeader responseHeader;
                Socket.ReceiveExactly((IntPtr)(&responseHeader), _messageHeaderSize, SocketFlags.None);
                if (responseHeader.HeaderLength != _messageHeaderSize && responseHeader.HeaderLength != _messageHeaderSize + _hashSize)
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unexpected response header length '{0}'", responseHeader.HeaderLength));
                if (responseHeader.RequestId != header.RequestId)
                    _logger.Warn("Response request id '{0}' does not match request id '{1}'", responseHeader.RequestId, header.RequestId);

                var response = new O3EDataPacket(ref responseHeader, (int)responseHeader.PayloadLength, _memoryAllocator);
                try
                {
                    if (responseHeader.HeaderLength > _messageHeaderSize)
                    {
                        RpcHashValue hashValue;
                        Socket.ReceiveExactly((IntPtr)(&hashValue), _hashSize, SocketFlags.None);
                        response.PacketHeader->MessageHashValue = hashValue;
                    }
                    if (responseHeader.PayloadLength > 0)
                        Socket.ReceiveExactly(response.PayloadPtr, (int)responseHeader.PayloadLength, SocketFlags.None);

                    response.PacketHeader->ConnectionId = Id;
                    response.PacketHeader->LocalEndPoint = dataPacket.PacketHeader->LocalEndPoint;
                    response.PacketHeader->RemoteEndPoint = dataPacket.PacketHeader->RemoteEndPoint;
                    response.PacketHeader->ServerType = ServerType;
                    response.PacketHeader->CloseConnectionRequest = false;
                    return response;
                }
                catch (Exception)
                {
                    response.Dispose();
                    throw;
                }
            }
        }

        public Stream HandleRemoteDataPacketAndGetResponse(Stream dataStream)
        {
            using (var dataPacket = O3EDataPacketHelper.StreamToDataPacket(dataStream, _memoryAllocator))
            using (var response = HandleRemoteDataPacketAndGetResponse(dataPacket))
            using (var responseStream = O3EDataPacketHelper.DataPacketToStream(response))
            {
                var result = new MemoryStream();
                responseStream.CopyTo(result);
                result.Position = 0;
                return result;
            }
        }

        public void Dispose()
        {
            lock (_requestLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            Socket.Dispose();
        }

        private void WriteData(IntPtr data, int dataLength)
        {
            if (data == IntPtr.Zero || dataLength == 0)
                return;

            var totalSent = 0;
            while (totalSent < dataLength)
            {
                var bytesSent = Socket.Send(IntPtr.Add(data, totalSent), dataLength - totalSent, SocketFlags.None);
                if (bytesSent <= 0)
                    throw new InvalidOperationException("Cannot write data packet to the slave O3E server");
                totalSent += bytesSent;
            }
        }
    }
}
