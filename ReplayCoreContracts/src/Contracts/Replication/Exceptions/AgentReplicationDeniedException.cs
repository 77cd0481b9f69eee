using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Exceptions
{
    /// <summary>
    /// A machine cannot be added to replication.
    /// </summary>
    [Serializable]
    public class AgentReplicationDeniedException : ReplicationException
    {
        public AgentReplicationDeniedException()
        {
        }

        public AgentReplicationDeniedException(string message)
            : base(message)
        {
        }

        public AgentReplicationDeniedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AgentReplicationDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
