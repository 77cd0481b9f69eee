/*
 * A repository exception adding no members, so catch blocks tell this case apart by its type. Each
 * constructor passes its arguments to RepositoryException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The specification of a repository or of its files is not valid.
    /// </summary>
    [Serializable]
    public class RepositorySpecificationException : RepositoryException
    {
        public RepositorySpecificationException()
        {
        }

        public RepositorySpecificationException(string message)
            : base(message)
        {
        }

        public RepositorySpecificationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor; there are no extra fields here to restore.
        /// </summary>
        protected RepositorySpecificationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
