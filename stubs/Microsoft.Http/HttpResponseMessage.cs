// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;
using System.Net;

namespace Microsoft.Http
{
    /// <summary>
    /// A response as it was received: its status and its whole body.
    /// </summary>
    public class HttpResponseMessage : IDisposable
    {
        internal HttpResponseMessage(HttpStatusCode statusCode, HttpContent content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public HttpContent Content { get; private set; }

        public void Dispose()
        {
            Content.Dispose();
        }
    }
}
