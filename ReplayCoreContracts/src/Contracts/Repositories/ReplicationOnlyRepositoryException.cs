/*
 * Follows the standard exception pattern: each constructor passes straight to RepositoryException
 * and adds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories.Exceptions;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The repository only receives replicated recovery points and cannot be used this way.
    /// </summary>
    [Serializable]
    public class ReplicationOnlyRepositoryException : RepositoryException
    {
        public ReplicationOnlyRepositoryException()
        {
        }

        public ReplicationOnlyRepositoryException(string message)
            : base(message)
        {
        }

        public ReplicationOnlyRepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The deserialization constructor that [Serializable] exceptions need, so the exception
        /// can be rebuilt after it is serialized.
        /// </summary>
        protected ReplicationOnlyRepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
