/*
 * Exception for an access violation inside a native call of the disk library. It derives straight
 * from Exception, not from the operation-failed exception, so handlers for ordinary library
 * failures do not catch it.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// The virtual disk library raised an access violation inside a native call.
    /// </summary>
    [Serializable]
    public class VddkApiProcessCorruptedStateException : Exception
    {
        public VddkApiProcessCorruptedStateException()
        {
        }

        public VddkApiProcessCorruptedStateException(string message)
            : base(message)
        {
        }

        public VddkApiProcessCorruptedStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkApiProcessCorruptedStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
