using System;
using System.Runtime.Serialization;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// An operation of the virtual disk library failed; the inner exception tells why.
    /// </summary>
    [Serializable]
    public class VddkApiOperationFailedException : Exception
    {
        public VddkApiOperationFailedException()
        {
        }

        public VddkApiOperationFailedException(string message)
            : base(message)
        {
        }

        public VddkApiOperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkApiOperationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
