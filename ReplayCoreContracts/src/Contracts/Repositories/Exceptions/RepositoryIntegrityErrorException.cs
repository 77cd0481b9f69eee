/*
 * A repository exception with no data of its own, caught by its type or as any
 * RepositoryException. Each constructor only forwards the message and inner exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// An object of a repository's file system is damaged and cannot be read.
    /// </summary>
    [Serializable]
    public class RepositoryIntegrityErrorException : RepositoryException
    {
        public RepositoryIntegrityErrorException()
        {
        }

        public RepositoryIntegrityErrorException(string message)
            : base(message)
        {
        }

        public RepositoryIntegrityErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The Serializable pattern needs this constructor to rebuild the exception; it reads
        /// nothing beyond the base fields.
        /// </summary>
        protected RepositoryIntegrityErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
