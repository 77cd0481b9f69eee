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

        public InvalidResponseException(string message, System.Net.HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        protected InvalidResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the HTTP status of the response.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; private set; }
    }
}
