using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts
{
    /// <summary>
    /// A request that the Core refuses because of what it asks (its message says why, for the user).
    /// </summary>
    [Serializable]
    public class InvalidArgumentException : Exception
    {
        public InvalidArgumentException()
        {
        }

        public InvalidArgumentException(string message)
            : base(message)
        {
        }

        public InvalidArgumentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
