using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.VirtualDiskDriver.Exceptions
{
    /// <summary>
    /// A volume image holds a file system with data deduplication, which the Core cannot mount or check.
    /// </summary>
    [Serializable]
    public class DeduplicationIsNotSupportedException : Exception
    {
        public DeduplicationIsNotSupportedException()
        {
        }

        public DeduplicationIsNotSupportedException(string message)
            : base(message)
        {
        }

        public DeduplicationIsNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DeduplicationIsNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
