/*
 * Exception raised when the remote Core cannot be reached. It adds nothing beyond
 * ReplicationException except its type, so callers can catch this case apart from other
 * replication failures.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The remote Core could not be reached.
    /// </summary>
    [Serializable]
    public class UnableToConnectToRemoteServerException : ReplicationException
    {
        public UnableToConnectToRemoteServerException()
        {
        }

        public UnableToConnectToRemoteServerException(string message)
            : base(message)
        {
        }

        public UnableToConnectToRemoteServerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception when it is deserialized.
        /// </summary>
        protected UnableToConnectToRemoteServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
