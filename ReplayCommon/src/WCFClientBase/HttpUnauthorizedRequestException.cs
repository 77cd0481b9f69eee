using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// The remote host refused the request's credentials (HTTP 401).
    /// </summary>
    [Serializable]
    public class HttpUnauthorizedRequestException : Exception
    {
        public HttpUnauthorizedRequestException(Uri uri, string method)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Call {0} {1} was refused: access denied.", method, uri))
        {
            Uri = uri;
        }

        protected HttpUnauthorizedRequestException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Uri Uri { get; private set; }
    }
}
