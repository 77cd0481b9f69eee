/*
 * Exception for a call to a remote service that got no answer in time. It can name the host that
 * was called as a URI.
 */
using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// A call to a remote service got no answer in time.
    /// </summary>
    [Serializable]
    public class ServiceMethodCallTimedOutException : Exception
    {
        public ServiceMethodCallTimedOutException()
        {
        }

        public ServiceMethodCallTimedOutException(string message)
            : base(message)
        {
        }

        public ServiceMethodCallTimedOutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The reason becomes the exception's message.
        /// </summary>
        public ServiceMethodCallTimedOutException(Exception innerException, string reason, string host)
            : base(reason, innerException)
        {
            // Only a host name is known, so the URI is built with scheme http, the default port
            // and root path; host core1 gives scheme http, host core1, path /.
            Uri = new UriBuilder(Uri.UriSchemeHttp, host).Uri;
        }

        /// <summary>
        /// Uri is not restored here, so it is null after deserialization.
        /// </summary>
        protected ServiceMethodCallTimedOutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Uri Uri { get; private set; }
    }
}
