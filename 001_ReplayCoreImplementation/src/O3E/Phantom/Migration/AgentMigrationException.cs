using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.O3E.Phantom.Migration
{
    /// <summary>
    /// The migration of an agent's recovery points failed in a way that a retry won't mend (for
    /// example, the migrated data does not match its origin).
    /// </summary>
    [Serializable]
    public class AgentMigrationException : Exception
    {
        public AgentMigrationException()
        {
        }

        public AgentMigrationException(string message)
            : base(message)
        {
        }

        public AgentMigrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AgentMigrationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
