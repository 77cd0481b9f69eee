/*
 * Wraps a connected System.Net.Sockets.Socket as an ISocket and owns it: Close and Dispose shut
 * down both directions and close it, once only. The array Send loops until every byte is sent or
 * the socket reports none, and returns the count sent. ReceiveExactly loops the same way but
 * throws SocketClosedException, recording how many bytes arrived. The IntPtr overloads pass bytes
 * through a managed copy. Timeouts map between TimeSpan and the socket's milliseconds, with 0
 * meaning none.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Sockets;

namespace Replay.Common.Implementation.Sockets
{
    /// <summary>An <see cref="ISocket"/> over a connected System.Net.Sockets.Socket, which it owns.</summary>
    public sealed class TcpSocket : ISocket
    {
        private readonly Socket _socket;
        /// <summary>
        /// Set by Close, so a second Close returns at once and Connected reads false from then on.
        /// </summary>
        private bool _closed;

        public TcpSocket(Socket socket)
        {
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
            LocalEndPoint = (IPEndPoint)socket.LocalEndPoint;
            RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
        }

        public bool NoDelay
        {
            get { return _socket.NoDelay; }
            set { _socket.NoDelay = value; }
        }

        public bool KeepAlive
        {
            // The option comes back boxed as an int; any nonzero value counts as enabled.
            get { return (int)_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive) != 0; }
            set { _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value); }
        }

        public int ReceiveBufferSize
        {
            get { return _socket.ReceiveBufferSize; }
            set { _socket.ReceiveBufferSize = value; }
        }

        /// <summary>
        /// Reads and writes the same socket setting as ReceiveBufferSize.
        /// </summary>
        public int RecieveBufferSize
        {
            get { return ReceiveBufferSize; }
            set { ReceiveBufferSize = value; }
        }

        public int SendBufferSize
        {
            get { return _socket.SendBufferSize; }
            set { _socket.SendBufferSize = value; }
        }

        /// <summary>
        /// A socket value of 0 reads as TimeSpan.MaxValue; setting 5 seconds stores 5000.
        /// </summary>
        public TimeSpan ReadTimeout
        {
            get { return FromSocketTimeout(_socket.ReceiveTimeout); }
            set { _socket.ReceiveTimeout = ToSocketTimeout(value); }
        }

        public TimeSpan WriteTimeout
        {
            get { return FromSocketTimeout(_socket.SendTimeout); }
            set { _socket.SendTimeout = ToSocketTimeout(value); }
        }

        /// <summary>Kept from the connection's start, so that it can still be logged after the socket is closed.</summary>
        public IPEndPoint LocalEndPoint { get; }

        /// <summary>Kept from the connection's start, so that it can still be logged after the socket is closed.</summary>
        public IPEndPoint RemoteEndPoint { get; }

        public int Available => _socket.Available;

        public bool Connected => !_closed && _socket.Connected;

        public int Send(byte[] buffer)
        {
            return Send(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns less than count only when a send reports 0 bytes. For example, with count 10,
        /// sends of 6 and then 0 return 6, so callers must compare the result.
        /// </summary>
        public int Send(byte[] buffer, int offset, int count)
        {
            var sent = 0;
            while (sent < count)
            {
                var now = _socket.Send(buffer, offset + sent, count - sent, SocketFlags.None);
                if (now <= 0)
                {
                    break;
                }

                sent += now;
            }

            return sent;
        }

        /// <summary>
        /// Makes a single send with no loop, so the result can be less than count.
        /// </summary>
        public unsafe int Send(IntPtr data, int count, SocketFlags flags)
        {
            if (count == 0)
            {
                return 0;
            }

            // Socket takes managed arrays only, so the bytes go through a copy.
            var copy = new byte[count];
            System.Runtime.InteropServices.Marshal.Copy(data, copy, 0, count);
            return _socket.Send(copy, 0, count, flags);
        }

        /// <summary>
        /// The null check runs synchronously; the loop runs on the thread pool. It sends from
        /// buffer.Block starting at StartingOffset, and if a send reports 0 the task faults with
        /// the bytes sent so far in BytesReceived.
        /// </summary>
        public Task StartSend(IBuffer<byte> buffer, int count, SocketFlags flags)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            return Task.Run(() =>
            {
                var sent = 0;
                while (sent < count)
                {
                    var now = _socket.Send(buffer.Block, (int)buffer.StartingOffset + sent, count - sent, flags);
                    if (now <= 0)
                    {
                        throw new SocketClosedException("The connection was closed while sending.") { BytesReceived = sent };
                    }

                    sent += now;
                }
            });
        }

        /// <summary>
        /// A single receive; 0 means the peer has closed its side.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Receive(buffer, offset, count, flags);
        }

        /// <summary>
        /// Only the bytes actually received are copied out to data.
        /// </summary>
        public int Receive(IntPtr data, int count, SocketFlags flags)
        {
            if (count == 0)
            {
                return 0;
            }

            var copy = new byte[count];
            var received = _socket.Receive(copy, 0, count, flags);
            if (received > 0)
            {
                System.Runtime.InteropServices.Marshal.Copy(copy, 0, data, received);
            }

            return received;
        }

        /// <summary>
        /// On success fills buffer from offset to offset + count. For example, with count 8, reads
        /// of 5 and then 0 throw with BytesReceived 5.
        /// </summary>
        public void ReceiveExactly(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            var received = 0;
            while (received < count)
            {
                var now = _socket.Receive(buffer, offset + received, count - received, flags);
                if (now <= 0)
                {
                    throw new SocketClosedException { BytesReceived = received };
                }

                received += now;
            }
        }

        /// <summary>
        /// data is written only after every byte has arrived, so a failed read leaves it untouched.
        /// </summary>
        public void ReceiveExactly(IntPtr data, int count, SocketFlags flags)
        {
            if (count == 0)
            {
                return;
            }

            var copy = new byte[count];
            ReceiveExactly(copy, 0, count, flags);
            System.Runtime.InteropServices.Marshal.Copy(copy, 0, data, count);
        }

        /// <summary>
        /// _closed is set before the shutdown, so even if closing throws, later calls return at
        /// once.
        /// </summary>
        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            try
            {
                // Shutdown before Close lets the peer see an orderly end of both directions.
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // The peer may be gone already; closing is what matters.
            }
            catch (ObjectDisposedException)
            {
            }

            _socket.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private static TimeSpan FromSocketTimeout(int milliseconds)
        {
            // Zero or negative means the socket has no timeout, shown as TimeSpan.MaxValue.
            return milliseconds <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(milliseconds);
        }

        private static int ToSocketTimeout(TimeSpan timeout)
        {
            // Any value the socket cannot hold maps to 0, meaning no timeout. Other values are
            // truncated, so 1.5 ms becomes 1 and anything under one millisecond becomes 0.
            if (timeout == TimeSpan.MaxValue || timeout <= TimeSpan.Zero || timeout.TotalMilliseconds >= int.MaxValue)
            {
                return 0;
            }

            return (int)timeout.TotalMilliseconds;
        }
    }
}
