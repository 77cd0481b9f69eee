/*
 * Exception type with no members of its own; each constructor passes its arguments straight to
 * Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Exceptions
{
    [Serializable]
    public class NotEnoughSpaceException : Exception
    {
        public NotEnoughSpaceException()
        {
        }

        public NotEnoughSpaceException(string message)
            : base(message)
        {
        }

        public NotEnoughSpaceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor; it only hands SerializationInfo and StreamingContext to the
        /// base class.
        /// </summary>
        protected NotEnoughSpaceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
