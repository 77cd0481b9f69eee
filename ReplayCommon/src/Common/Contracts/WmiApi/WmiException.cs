using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi
{
    [Serializable]
    public class WmiException : Exception
    {
        public WmiException()
        {
        }

        public WmiException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// A WMI method that answered with <paramref name="resultCode"/> (its return value).
        /// </summary>
        public WmiException(string message, uint resultCode)
            : base(message)
        {
            ResultCode = resultCode;
        }

        /// <summary>
        /// The return value of the WMI method that failed; 0 when the failure was not a method's answer.
        /// </summary>
        public uint ResultCode { get; private set; }

        public WmiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected WmiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
