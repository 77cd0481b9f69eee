/*
 * A repository exception with no extra fields. Handlers recognise the failure by its type, and
 * each constructor simply forwards to RepositoryException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// A record is referenced more often than its metadata allows.
    /// </summary>
    [Serializable]
    public class InvalidReferenceCountsException : RepositoryException
    {
        public InvalidReferenceCountsException()
        {
        }

        public InvalidReferenceCountsException(string message)
            : base(message)
        {
        }

        public InvalidReferenceCountsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the exception on deserialization; only the base fields exist to read.
        /// </summary>
        protected InvalidReferenceCountsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
