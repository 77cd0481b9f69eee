/*
 * Base exception for replication failures; the seed drive exceptions derive from it, so one catch
 * of ReplicationException also handles them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    public class ReplicationException : Exception
    {
        public ReplicationException()
        {
        }

        public ReplicationException(string message)
            : base(message)
        {
        }

        public ReplicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data when it is deserialized.
        /// </summary>
        protected ReplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }
}
