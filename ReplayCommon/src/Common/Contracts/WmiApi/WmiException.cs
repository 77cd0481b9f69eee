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
