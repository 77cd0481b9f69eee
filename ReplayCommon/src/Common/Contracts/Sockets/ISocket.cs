using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>
    /// A connected TCP socket, as connection handlers see it. Sends and receives block; the
    /// "Exactly" receives loop until the whole count has come and throw when the peer closes first.
    /// </summary>
    public interface ISocket : IDisposable
    {
        bool NoDelay { get; set; }

        bool KeepAlive { get; set; }

        int ReceiveBufferSize { get; set; }

        /// <summary>The same as <see cref="ReceiveBufferSize"/>, under the spelling the Replay Engine uses.</summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", Justification = "Callers use this spelling")]
        int RecieveBufferSize { get; set; }

        int SendBufferSize { get; set; }

        /// <summary>How long a receive may wait; TimeSpan.MaxValue (or zero) waits for ever.</summary>
        TimeSpan ReadTimeout { get; set; }

        /// <summary>How long a send may wait; TimeSpan.MaxValue (or zero) waits for ever.</summary>
        TimeSpan WriteTimeout { get; set; }

        IPEndPoint LocalEndPoint { get; }

        IPEndPoint RemoteEndPoint { get; }

        /// <summary>Bytes received and not yet read.</summary>
        int Available { get; }

        bool Connected { get; }

        int Send(byte[] buffer);

        int Send(byte[] buffer, int offset, int count);

        int Send(IntPtr data, int count, SocketFlags flags);

        /// <summary>Sends the first <paramref name="count"/> items of the buffer on a worker; the task ends when all is sent.</summary>
        Task StartSend(IBuffer<byte> buffer, int count, SocketFlags flags);

        /// <summary>Reads what has come, up to count bytes; 0 when the peer has closed.</summary>
        int Receive(byte[] buffer, int offset, int count, SocketFlags flags);

        /// <summary>Reads what has come, up to count bytes; 0 when the peer has closed.</summary>
        int Receive(IntPtr data, int count, SocketFlags flags);

        /// <exception cref="SocketClosedException">The peer closed before count bytes came.</exception>
        void ReceiveExactly(byte[] buffer, int offset, int count, SocketFlags flags);

        /// <exception cref="SocketClosedException">The peer closed before count bytes came.</exception>
        void ReceiveExactly(IntPtr data, int count, SocketFlags flags);

        /// <summary>Shuts both directions down and closes; closing twice does nothing.</summary>
        void Close();
    }
}
