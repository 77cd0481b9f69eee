/*
 * A repository exception that carries only a message and an inner exception, so catch blocks tell
 * this failure apart by its type alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// A directory of a repository holds the same item twice.
    /// </summary>
    [Serializable]
    public class InvalidFileCollectionException : RepositoryException
    {
        public InvalidFileCollectionException()
        {
        }

        public InvalidFileCollectionException(string message)
            : base(message)
        {
        }

        public InvalidFileCollectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Required for deserialization of this Serializable type; it restores only what the base
        /// stores.
        /// </summary>
        protected InvalidFileCollectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
