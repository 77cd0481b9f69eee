using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.NetworkAccess
{
    /// <summary>
    /// An exception carrying a message and an optional inner exception.
    /// </summary>
    [Serializable]
    public class MultipleConnectionsException : Exception
    {
        public MultipleConnectionsException()
        {
        }

        public MultipleConnectionsException(string message)
            : base(message)
        {
        }

        public MultipleConnectionsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data, which the [Serializable] attribute
        /// needs when it crosses a serialization boundary.
        /// </summary>
        protected MultipleConnectionsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
