using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Mounts
{
    /// <summary>
    /// A volume image is already mounted writable: it can be mounted writable only once at a time.
    /// </summary>
    [Serializable]
    public class MultipleConcurrentWritableMountsException : Exception
    {
        public MultipleConcurrentWritableMountsException()
        {
        }

        public MultipleConcurrentWritableMountsException(string message)
            : base(message)
        {
        }

        public MultipleConcurrentWritableMountsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MultipleConcurrentWritableMountsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
