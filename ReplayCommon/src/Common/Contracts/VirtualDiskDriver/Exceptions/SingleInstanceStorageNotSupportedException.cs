using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.VirtualDiskDriver.Exceptions
{
    /// <summary>
    /// A volume image holds a file system with single instance storage, which the Core cannot mount or check.
    /// </summary>
    [Serializable]
    public class SingleInstanceStorageNotSupportedException : Exception
    {
        public SingleInstanceStorageNotSupportedException()
        {
        }

        public SingleInstanceStorageNotSupportedException(string message)
            : base(message)
        {
        }

        public SingleInstanceStorageNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SingleInstanceStorageNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
