using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// An archive that can't be read (damaged, or not an archive at all).
    /// </summary>
    [Serializable]
    public class BrokenArchiveException : Exception
    {
        public BrokenArchiveException()
        {
        }

        public BrokenArchiveException(string message)
            : base(message)
        {
        }

        public BrokenArchiveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BrokenArchiveException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
