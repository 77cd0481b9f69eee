using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A system call that failed or that this system doesn't offer.
    /// </summary>
    [Serializable]
    public class Win32ApiFailedException : Exception
    {
        public Win32ApiFailedException(string message)
            : base(message)
        {
        }

        public Win32ApiFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected Win32ApiFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
