using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The replication job that a remote Core refers to is no longer known here.
    /// </summary>
    [Serializable]
    public class ExpiredReplicationException : ReplicationException
    {
        public ExpiredReplicationException()
        {
        }

        public ExpiredReplicationException(string message)
            : base(message)
        {
        }

        public ExpiredReplicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ExpiredReplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
