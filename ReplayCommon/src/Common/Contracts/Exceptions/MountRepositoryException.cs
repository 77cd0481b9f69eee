/*
 * Exception type whose constructors only forward to Exception, from none up to a message with an
 * inner exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Exceptions
{
    [Serializable]
    public class MountRepositoryException : Exception
    {
        public MountRepositoryException()
        {
        }

        public MountRepositoryException(string message)
            : base(message)
        {
        }

        public MountRepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Protected constructor that rebuilds a serialized instance; [Serializable] relies on it
        /// when the exception is deserialized.
        /// </summary>
        protected MountRepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
