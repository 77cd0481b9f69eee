/*
 * Exception for a server answer that could not be understood, which can carry the HTTP status that
 * came with it. GetObjectData writes the status as an int under the "StatusCode" key, and the
 * serialization constructor reads it back, so the status survives binary serialization.
 */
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

        /// <summary>
        /// The constructors without a status leave StatusCode at 0, which is no defined HTTP
        /// status.
        /// </summary>
        public InvalidResponseException(string message, System.Net.HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public InvalidResponseException(string message, System.Net.HttpStatusCode statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        protected InvalidResponseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads what GetObjectData wrote; serialization info without the key makes GetInt32
            // throw.
            StatusCode = (System.Net.HttpStatusCode)info.GetInt32("StatusCode");
        }

        /// <summary>
        /// The HTTP status the server answered with (0 when no answer came).
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as its number, so the enum round-trips even for statuses the enum does not
            // name.
            info.AddValue("StatusCode", (int)StatusCode);
        }
    }
}
