using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The machine is being replicated, so the operation asked for cannot run now.
    /// </summary>
    [Serializable]
    public class ReplicationIsRunningException : Exception
    {
        public ReplicationIsRunningException()
        {
        }

        public ReplicationIsRunningException(string message)
            : base(message)
        {
        }

        public ReplicationIsRunningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ReplicationIsRunningException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
