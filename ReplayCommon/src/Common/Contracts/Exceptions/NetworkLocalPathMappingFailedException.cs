/*
 * Exception type that adds no members; its four constructors forward to Exception, including the
 * protected serialization one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Exceptions
{
    [Serializable]
    public class NetworkLocalPathMappingFailedException : Exception
    {
        public NetworkLocalPathMappingFailedException()
        {
        }

        public NetworkLocalPathMappingFailedException(string message)
            : base(message)
        {
        }

        public NetworkLocalPathMappingFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds a serialized instance from info and context; removing it would break
        /// deserialization of this [Serializable] type.
        /// </summary>
        protected NetworkLocalPathMappingFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
