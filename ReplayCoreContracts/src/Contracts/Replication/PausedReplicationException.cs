/*
 * Exception raised when replication is paused. It derives from ReplicationException and has the
 * four usual constructors, including the protected one that rebuilds it from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// Replication of the machine is paused, so the operation is refused.
    /// </summary>
    [Serializable]
    public class PausedReplicationException : ReplicationException
    {
        public PausedReplicationException()
        {
        }

        public PausedReplicationException(string message)
            : base(message)
        {
        }

        public PausedReplicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// A [Serializable] exception needs this constructor so binary serialization can restore
        /// the instance.
        /// </summary>
        protected PausedReplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
