using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>The peer closed the connection while more bytes were awaited.</summary>
    [Serializable]
    public class SocketClosedException : Exception
    {
        public SocketClosedException()
            : this("The connection was closed by the remote side.")
        {
        }

        public SocketClosedException(string message)
            : base(message)
        {
        }

        public SocketClosedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>Bytes that had come of the awaited count.</summary>
        public int BytesReceived { get; set; }

        protected SocketClosedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
