/*
 * Defines an exception type for database storage that cannot be reached, with the usual exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// The database storage cannot be reached.
    /// </summary>
    [Serializable]
    public class StorageConnectionException : Exception
    {
        public StorageConnectionException()
        {
        }

        public StorageConnectionException(string message)
            : base(message)
        {
        }

        public StorageConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The Serializable attribute needs this constructor so the exception can be rebuilt after
        /// it has been serialized.
        /// </summary>
        protected StorageConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
