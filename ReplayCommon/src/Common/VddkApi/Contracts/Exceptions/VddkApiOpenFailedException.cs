/*
 * Exception for a virtual disk that could not be opened. It adds nothing to the operation-failed
 * exception it derives from, so the reason travels in the message and the inner exception, and a
 * handler for the base type also catches it.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// Opening a virtual disk failed; the inner exception tells why.
    /// </summary>
    [Serializable]
    public class VddkApiOpenFailedException : VddkApiOperationFailedException
    {
        public VddkApiOpenFailedException()
        {
        }

        public VddkApiOpenFailedException(string message)
            : base(message)
        {
        }

        public VddkApiOpenFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkApiOpenFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
