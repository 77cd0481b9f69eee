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

        public Win32ApiFailedException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        protected Win32ApiFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetInt32("ErrorCode");
        }

        /// <summary>
        /// Gets the system error code of the failed call (0 when none was given).
        /// </summary>
        public int ErrorCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
