/*
 * A serializable exception whose four constructors pass their arguments unchanged to Exception, so
 * message and inner exception behave exactly as in the base class.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown when there is no recovery point with the id asked for.
    /// </summary>
    [Serializable]
    public class RecoveryPointNotFoundException : Exception
    {
        public RecoveryPointNotFoundException()
        {
        }

        public RecoveryPointNotFoundException(string message)
            : base(message)
        {
        }

        public RecoveryPointNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Binary deserialization calls this constructor to rebuild the exception; without it,
        /// deserializing one throws instead.
        /// </summary>
        protected RecoveryPointNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
