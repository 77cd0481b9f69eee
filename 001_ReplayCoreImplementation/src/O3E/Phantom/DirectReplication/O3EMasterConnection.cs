/*
 * Handles one peer socket connection: incoming RPC requests are read, checked and raised as
 * events, and response packets are written back. The base handler parses a RpcMessageHeader and
 * passes it to StartHandlingRequest. That method uses ReadDataPacket to read the optional hash and
 * the payload into an O3EDataPacket and stamp it with this connection's identity. It then checks
 * the request magic and flag, raises NewDataPacketHasCame and disposes the packet. Outgoing,
 * HandleRemoteDataPacket matches the packet to this connection and server type, checks the
 * response magic and flag, and SendDataPacket writes it. ServerType is stamped on incoming packets
 * and compared on outgoing ones, so it has to be set before traffic flows.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Sockets;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Memory;
using Replay.Common.Implementation.HashAlgorithms;
using Replay.Common.Implementation.Sockets;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Correct")]
    public class O3EMasterConnection : RequestResponseSocketConnectionHandler<RpcMessageHeader>,
        IO3EMasterConnection
    {
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes, applied to both the kernel send and receive buffers
        /// in ConfigureSocket.
        /// </summary>
        private const int SocketSendReceiveBufferSize = 10 * 1024 * 1024; // 10 MB

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly ILogger _operationsLogger = LoggerFactory.Instance.GetLogger("Performance.O3EReplication.Operations");
        /// <summary>
        /// The eight ASCII characters are packed into a ulong in machine byte order, so the check
        /// against RpcMessageHeader.Magic is a single integer compare.
        /// </summary>
        private static readonly ulong _expectedRequestMagic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes("OCARPCRQ"), 0);
        private static readonly ulong _expectedResponseMagic = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes("OCARPCRS"), 0);
	    /// <summary>
	    /// Raised synchronously from StartHandlingRequest; the packet is disposed as soon as
	    /// handlers return, so handlers must not keep it. With no subscriber, every incoming packet
	    /// fails.
	    /// </summary>
	    public event EventHandler<O3EConnectionEventArgs> NewDataPacketHasCame;
        private readonly IMemoryAllocator _memoryAllocator;
        private readonly IHashAlgorithms _hashAlgorithms;
        /// <summary>
        /// Marshaled struct sizes; ReadDataPacket accepts HeaderLength only as the header alone or
        /// header plus hash.
        /// </summary>
        private readonly int _hashSize = Marshal.SizeOf(typeof(RpcHashValue));
        private readonly int _messageHeaderSize = Marshal.SizeOf(typeof(RpcMessageHeader));

        public O3EMasterConnection(IBufferAllocator<byte> allocator, IMemoryAllocator memoryAllocator, CancellationToken cancellationToken, ISocket socket, IHashAlgorithms hashAlgorithms, Guid id)
            : base(allocator, cancellationToken, socket)
        {
            _memoryAllocator = memoryAllocator;
            _hashAlgorithms = hashAlgorithms;
            Id = id;
            _hashAlgorithms.ToString();
            // Endpoints are captured once, as the address bytes read into a uint in machine byte
            // order plus the port, and copied onto every incoming packet.
            LocalEndPoint = new SerializableIpEndPoint() { Address = BitConverter.ToUInt32(Socket.LocalEndPoint.Address.GetAddressBytes(), 0), Port = Socket.LocalEndPoint.Port };
            RemoteEndPoint = new SerializableIpEndPoint() { Address = BitConverter.ToUInt32(Socket.RemoteEndPoint.Address.GetAddressBytes(), 0), Port = Socket.RemoteEndPoint.Port };

            ConfigureSocket(socket);
        }

        public O3EServerType ServerType { get; set; }

        public Guid Id { get; private set; }

        public SerializableIpEndPoint LocalEndPoint { get; private set; }

        public SerializableIpEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Sends a response packet on this socket. The connection id and server type must match
        /// this connection, or it throws before sending. On success SendDataPacket disposes the
        /// packet.
        /// </summary>
        public unsafe void HandleRemoteDataPacket(O3EDataPacket dataPacket)
        {
            _logger.Trace("Need to send data packet with op-code '{0}' and payload length '{1}'",
                dataPacket.PacketHeader->MessageHeader.OpCode, dataPacket.PacketHeader->MessageHeader.PayloadLength);
            if (dataPacket.PacketHeader->ConnectionId != Id)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The data packet is for connection '{0}' but current connection is '{1}'",
                    dataPacket.PacketHeader->ConnectionId, Id));
            if (dataPacket.PacketHeader->ServerType != ServerType)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The data packet is for server type '{0}' but current connection is '{1}'",
                    dataPacket.PacketHeader->ServerType, ServerType));
            }

            // false: outgoing packets must carry the response flag and the response magic.
            VerifyPacketIntegrity(dataPacket, false);
            SendDataPacket(dataPacket);
        }

        protected static void VerifyPacketIntegrity(O3EDataPacket dataPacket, bool expectRequest)
        {
            VerifyRequestOrResponse(dataPacket, expectRequest);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's fine")]
        protected override Task StartHandlingRequest(RpcMessageHeader request)
        {
            var result = new TaskCompletionSource<object>();

            _operationsLogger.Debug("Got data packet with op-code '{0}' and payload length '{1}' and request id '{2}'",
                request.OpCode, request.PayloadLength, request.RequestId);

            try
            {
                using(var dataPacket = ReadDataPacket(ref request))
                {
                    VerifyPacketIntegrity(dataPacket, true);

                    OnNewDataPacketHasCame(dataPacket);

                    result.SetResult(null);

                    _operationsLogger.Debug("Finished processing data packet with op-code '{0}' and payload length '{1}' and request id '{2}'",
                        request.OpCode, request.PayloadLength, request.RequestId);
                }
            }
            catch (Exception exception)
            {
                result.SetException(exception);

                _operationsLogger.DebugException(exception, "Failed processing data packet with op-code '{0}' and payload length '{1}' and request id '{2}'",
                    request.OpCode, request.PayloadLength, request.RequestId);
            }
            return result.Task;
        }

        protected override ILogger Logger
        {
            get { return _logger; }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed by client code")]
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#", Justification = "Why?")]
        protected unsafe O3EDataPacket ReadDataPacket(ref RpcMessageHeader request)
        {
            // A header-only length is allowed just for the negotiate op-code, and then no hash or
            // payload is read from the socket. With header size H and hash size S, a length of H+S
            // means a hash and then PayloadLength bytes follow. Any other length throws.
            if (request.HeaderLength == _messageHeaderSize)
            {
                if (request.OpCode != (byte)O3ERemoteOpCodes.O3ERemoteNegotiate)
                    throw new InvalidOperationException("Got data packet without hash and payload but op-code is not version check");
            }
            else if (request.HeaderLength != _messageHeaderSize + _hashSize)
            {
                throw new InvalidOperationException("Unexpected data packet header length");
            }

            // Rejected before any memory is allocated for the payload.
            if (request.Magic != _expectedRequestMagic || !IsRequest(ref request))
                throw new InvalidOperationException("Expected request packet, but got something else");

            // The payload buffer is sized from PayloadLength, which the peer supplies.
            var dataPacket = new O3EDataPacket(ref request, (int)request.PayloadLength, _memoryAllocator);
            try
            {
                if (request.HeaderLength > _messageHeaderSize)
                {
                    RpcHashValue hashValue;
                    // The hash comes before the payload on the wire, so it is read into a local
                    // first and copied into the header after the payload arrives.
                    ReadHash((IntPtr)(&hashValue));
                    ReadPayload(dataPacket.PayloadPtr, (int)request.PayloadLength);

                    dataPacket.PacketHeader->MessageHashValue = hashValue;
                }

                // Routing data that HandleRemoteDataPacket checks when a response for this packet
                // comes back.
                dataPacket.PacketHeader->ConnectionId = Id;
                dataPacket.PacketHeader->LocalEndPoint = LocalEndPoint;
                dataPacket.PacketHeader->RemoteEndPoint = RemoteEndPoint;
                dataPacket.PacketHeader->ServerType = ServerType;
                dataPacket.PacketHeader->CloseConnectionRequest = false;

                return dataPacket;
            }
            catch (Exception)
            {
                // The caller owns the packet only on success, so a failed read releases its memory
                // here before rethrowing.
                dataPacket.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Writes in wire order: header, then the hash (only when HeaderLength says one is
        /// present), then the payload. The using block disposes the packet even if a write throws.
        /// </summary>
        protected unsafe void SendDataPacket(O3EDataPacket dataPacket)
        {
            using (dataPacket)
            {
                WriteData(dataPacket.ContentBuffer.Ptr, sizeof (RpcMessageHeader));

                if (dataPacket.PacketHeader->MessageHeader.HeaderLength > _messageHeaderSize)
                    WriteData(IntPtr.Add(dataPacket.ContentBuffer.Ptr, sizeof (RpcMessageHeader)), sizeof(RpcHashValue));

                WriteData(dataPacket.PayloadPtr, (int)dataPacket.PacketHeader->MessageHeader.PayloadLength);
            }
        }

        /// <summary>
        /// Bit 0 of the flags marks a request and bit 1 a response; a value of 0x0003 passes both
        /// checks.
        /// </summary>
        private static bool IsRequest(ref RpcMessageHeader messageHeader)
        {
            var isReqIsResIsMsgReserved = messageHeader.IsReqIsResIsMsgReserved;
            var requestValue = isReqIsResIsMsgReserved & 0x0001;

            return requestValue != 0;
        }

        private static bool IsResponse(ref RpcMessageHeader messageHeader)
        {
            var isReqIsResIsMsgReserved = messageHeader.IsReqIsResIsMsgReserved;
            var responseValue = isReqIsResIsMsgReserved & 0x0002;

            return responseValue != 0;
        }

        private unsafe void ReadHash(IntPtr buffer)
        {
            // Blocks until exactly the hash size has been received.
            Socket.ReceiveExactly(buffer, sizeof (RpcHashValue), SocketFlags.None);
        }

        private void OnNewDataPacketHasCame(O3EDataPacket dataPacket)
        {
            // Throws when nothing is subscribed; StartHandlingRequest turns this into a faulted
            // task.
            if(NewDataPacketHasCame != null)
                NewDataPacketHasCame(this, new O3EConnectionEventArgs() { Connection = this, DataPacket = dataPacket });
            else
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "No handler was found for event {0}. This is not good as for data packets are not handled.", "NewDataPacketHasCame"));
            }
        }

        private unsafe static void VerifyRequestOrResponse(O3EDataPacket dataPacket, bool expectRequest)
        {
            // Decoded only for the error message text.
            var magic = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(dataPacket.PacketHeader->MessageHeader.Magic));
            if (expectRequest)
            {
                if(!IsRequest(ref dataPacket.PacketHeader->MessageHeader))
                    throw new InvalidOperationException("Expected request packet, but got something else");

                if (dataPacket.PacketHeader->MessageHeader.Magic != _expectedRequestMagic)
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Expected magic '{0}' but got '{1}'", "OCARPCRQ", magic));
            }
            else
            {
                if (!IsResponse(ref dataPacket.PacketHeader->MessageHeader))
                    throw new InvalidOperationException("Expected response packet, but got something else");

                if (dataPacket.PacketHeader->MessageHeader.Magic != _expectedResponseMagic)
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Expected magic '{0}' but got '{1}'", "OCARPCRS", magic));
            }
        }

        protected static void ConfigureSocket(ISocket socket)
        {
            // Disabling Nagle makes the separate header, hash and payload writes go out without
            // delay.
            socket.NoDelay = true;
            socket.KeepAlive = false;
            socket.ReceiveBufferSize = SocketSendReceiveBufferSize;
            socket.SendBufferSize = SocketSendReceiveBufferSize;
        }

        private void WriteData(IntPtr data, int dataLength)
        {
            // A null pointer or zero length is a no-op; this is what skips an empty payload.
            if (data == IntPtr.Zero || dataLength == 0)
                return;

            var totalSent = 0;
            // Socket.Send may accept fewer bytes than asked. Sending 100 bytes as 60 then 40 takes
            // two passes, each starting at data + totalSent.
            while (totalSent < dataLength)
            {
                var remains = dataLength - totalSent;

                var bytesSent = Socket.Send(IntPtr.Add(data, totalSent), remains, SocketFlags.None);
                // A return of zero or less ends the loop, and the length check below then throws.
                if (bytesSent <= 0)
                    break;
                totalSent += bytesSent;
            }

            if (totalSent != dataLength)
                throw new InvalidOperationException("Cannot write payload to socket");
        }

        private void ReadPayload(IntPtr data, int payloadLength)
        {
            // The zero-length case is needed because the packet may have no payload.
            if (payloadLength == 0)
                return;

            var totalRead = 0;
            while (totalRead < payloadLength)
            {
                var remains = payloadLength - totalRead;

                var bytesRead = Socket.Receive(IntPtr.Add(data, totalRead), remains, SocketFlags.None);
                // Zero bytes means the peer closed the connection; the short total then throws
                // below.
                if (bytesRead <= 0)
                    break;
                totalRead += bytesRead;
            }

            if (totalRead != payloadLength)
                throw new InvalidOperationException("Cannot read payload from socket");
        }
    }
}
