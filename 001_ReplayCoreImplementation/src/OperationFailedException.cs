using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation
{
    /// <summary>
    /// An operation of the Core failed; the message says which, the inner exception why.
    /// </summary>
    [Serializable]
    public class OperationFailedException : Exception
    {
        public OperationFailedException()
        {
        }

        public OperationFailedException(string message)
            : base(message)
        {
        }

        public OperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OperationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
