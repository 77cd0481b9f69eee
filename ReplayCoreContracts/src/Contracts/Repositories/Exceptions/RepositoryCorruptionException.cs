/*
 * Base for corruption failures such as BadRecordsFoundException: catching it catches those too,
 * and it is itself a RepositoryException. It carries no data beyond a message and an inner
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The data of a repository is inconsistent.
    /// </summary>
    [Serializable]
    public class RepositoryCorruptionException : RepositoryException
    {
        public RepositoryCorruptionException()
        {
        }

        public RepositoryCorruptionException(string message)
            : base(message)
        {
        }

        public RepositoryCorruptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when the exception is deserialized.
        /// </summary>
        protected RepositoryCorruptionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
