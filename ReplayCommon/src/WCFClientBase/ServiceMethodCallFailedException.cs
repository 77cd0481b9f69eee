using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// A service call that failed on the way (connection, transport, unreadable answer); the cause is the inner exception.
    /// </summary>
    [Serializable]
    public class ServiceMethodCallFailedException : Exception
    {
        public ServiceMethodCallFailedException()
        {
        }

        public ServiceMethodCallFailedException(string message)
            : base(message)
        {
        }

        public ServiceMethodCallFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ServiceMethodCallFailedException(Uri uri, string method, Exception innerException)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Call {0} {1} failed: {2}", method, uri,
                innerException != null ? innerException.Message : string.Empty), innerException)
        {
            Uri = uri;
            Method = method;
        }

        /// <summary>
        /// A call that failed for the reason <paramref name="message"/> tells (a refusal of the server, with no inner cause).
        /// </summary>
        protected ServiceMethodCallFailedException(string message, Uri uri, string method)
            : base(message)
        {
            Uri = uri;
            Method = method;
        }

        protected ServiceMethodCallFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Uri Uri { get; private set; }

        public string Method { get; private set; }
    }
}
