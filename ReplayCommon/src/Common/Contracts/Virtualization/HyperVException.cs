using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A Hyper-V host or its virtual machines can't do what was asked (not installed, stopped, unreachable, a check failed).
    /// </summary>
    [Serializable]
    public class HyperVException : Exception
    {
        public HyperVException()
        {
        }

        public HyperVException(string message)
            : base(message)
        {
        }

        public HyperVException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected HyperVException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
