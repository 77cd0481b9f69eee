/*
 * A serializable exception under RepositoryCorruptionException, so handlers for corruption, or for
 * any RepositoryException, also catch it. Each constructor only passes its arguments on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// A check of a repository found bad (overlapped) records.
    /// </summary>
    [Serializable]
    public class BadRecordsFoundException : RepositoryCorruptionException
    {
        public BadRecordsFoundException()
        {
        }

        public BadRecordsFoundException(string message)
            : base(message)
        {
        }

        public BadRecordsFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets a runtime formatter rebuild the exception when it crosses a serialization boundary.
        /// </summary>
        protected BadRecordsFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
