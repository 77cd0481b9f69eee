/*
 * The replication exception for Cores that are already paired. It adds no state, and the protected
 * constructor lets runtime serialization rebuild it.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Exceptions
{
    /// <summary>
    /// The Cores are already paired.
    /// </summary>
    [Serializable]
    public class AlreadyPairedException : ReplicationException
    {
        public AlreadyPairedException()
        {
        }

        public AlreadyPairedException(string message)
            : base(message)
        {
        }

        public AlreadyPairedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed by [Serializable] exceptions: without it, deserialization throws.
        /// </summary>
        protected AlreadyPairedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
