/*
 * Signals that a repository is already mounted by another Core. Because it derives from
 * RepositoryException, a handler for the base type also catches it, and it adds no members of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The repository is mounted by another Core.
    /// </summary>
    [Serializable]
    public class RepositoryUsedByAnotherCoreException : RepositoryException
    {
        public RepositoryUsedByAnotherCoreException()
        {
        }

        public RepositoryUsedByAnotherCoreException(string message)
            : base(message)
        {
        }

        public RepositoryUsedByAnotherCoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The serializer calls this to restore the exception, and the base type reads the stored
        /// fields.
        /// </summary>
        protected RepositoryUsedByAnotherCoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
