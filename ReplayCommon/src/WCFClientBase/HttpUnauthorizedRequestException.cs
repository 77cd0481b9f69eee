using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// The remote host refused the request's credentials (HTTP 401): a failed service call, as the callers that
    /// handle failed calls test it.
    /// </summary>
    [Serializable]
    public class HttpUnauthorizedRequestException : ServiceMethodCallFailedException
    {
        public HttpUnauthorizedRequestException(Uri uri, string method)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Call {0} {1} was refused: access denied.", method, uri), uri, method)
        {
        }

        protected HttpUnauthorizedRequestException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
