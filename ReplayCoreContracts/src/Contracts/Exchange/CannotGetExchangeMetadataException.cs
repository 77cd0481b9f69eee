/*
 * An exception type with the four usual constructors, marked Serializable so it can be serialized
 * with the standard runtime formatters.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange
{
    /// <summary>
    /// The Exchange metadata of the protected machine could not be read.
    /// </summary>
    [Serializable]
    public class CannotGetExchangeMetadataException : Exception
    {
        public CannotGetExchangeMetadataException()
        {
        }

        public CannotGetExchangeMetadataException(string message)
            : base(message)
        {
        }

        public CannotGetExchangeMetadataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used by the runtime when it deserializes a Serializable exception; this class adds no
        /// fields of its own to restore.
        /// </summary>
        protected CannotGetExchangeMetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
