/*
 * Thrown when a machine cannot be added to replication; it can also carry the refused machine's
 * id. GetObjectData and the protected constructor both use the key "AgentId", so the value
 * survives runtime serialization. If either key string changes alone, that value is lost.
 */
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

        /// <summary>
        /// This is the only constructor that sets AgentId; the others leave it null.
        /// </summary>
        public AgentReplicationDeniedException(string message, string agentId)
            : base(message)
        {
            AgentId = agentId;
        }

        protected AgentReplicationDeniedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // GetString throws SerializationException if the key is absent; GetObjectData always
            // writes the key, even when the value is null.
            AgentId = info.GetString("AgentId");
        }

        /// <summary>
        /// The machine whose replication was refused.
        /// </summary>
        public string AgentId { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is saved first so that message and inner exception survive too.
            base.GetObjectData(info, context);
            info.AddValue("AgentId", AgentId);
        }
    }
}
