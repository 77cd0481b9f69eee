/*
 * Abstract base for the exceptions that report a failed database check, so that callers can catch
 * every kind with one type.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// A check found an Exchange database corrupted.
    /// </summary>
    [Serializable]
    public abstract class DatabaseCheckFailedBaseException : Exception
    {
        /// <summary>
        /// The constructors are protected, so only subclasses can create one.
        /// </summary>
        protected DatabaseCheckFailedBaseException(string message)
            : base(message)
        {
        }

        protected DatabaseCheckFailedBaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor that a serializable subclass must forward to.
        /// </summary>
        protected DatabaseCheckFailedBaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
