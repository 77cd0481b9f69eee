/*
 * Exception type with the usual four constructors: none, a message, a message with an inner
 * exception, and the protected one that rebuilds a serialized instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Exceptions
{
    [Serializable]
    public class ClusterServiceIsNotRunningException : Exception
    {
        public ClusterServiceIsNotRunningException()
        {
        }

        public ClusterServiceIsNotRunningException(string message)
            : base(message)
        {
        }

        public ClusterServiceIsNotRunningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// With [Serializable], this lets the exception be deserialized; it only passes info and
        /// context to the base.
        /// </summary>
        protected ClusterServiceIsNotRunningException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
