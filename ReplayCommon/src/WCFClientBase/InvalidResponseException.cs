using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// The server answered with a response that could not be understood (a server-side error).
    /// </summary>
    [Serializable]
    public class InvalidResponseException : Exception
    {
        public InvalidResponseException()
        {
        }

        public InvalidResponseException(string message)
            : base(message)
        {
        }

        public InvalidResponseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
