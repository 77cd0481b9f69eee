using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.VirtualDiskDriver.Exceptions
{
    /// <summary>
    /// A volume image holds a file system that the Core cannot mount or check.
    /// </summary>
    [Serializable]
    public class FileSystemIsNotSupportedException : Exception
    {
        public FileSystemIsNotSupportedException()
        {
        }

        public FileSystemIsNotSupportedException(string message)
            : base(message)
        {
        }

        public FileSystemIsNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected FileSystemIsNotSupportedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
