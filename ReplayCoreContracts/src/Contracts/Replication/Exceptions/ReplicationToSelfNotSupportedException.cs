/*
 * The replication exception for a Core that targets itself. It carries no data of its own; the
 * four constructors just pass on the message, inner exception or serialized state.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Exceptions
{
    /// <summary>
    /// A Core cannot replicate to itself.
    /// </summary>
    [Serializable]
    public class ReplicationToSelfNotSupportedException : ReplicationException
    {
        public ReplicationToSelfNotSupportedException()
        {
        }

        public ReplicationToSelfNotSupportedException(string message)
            : base(message)
        {
        }

        public ReplicationToSelfNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data; it is required for [Serializable] exception
        /// types.
        /// </summary>
        protected ReplicationToSelfNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
