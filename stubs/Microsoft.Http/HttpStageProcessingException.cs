// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;

namespace Microsoft.Http
{
    /// <summary>
    /// The transport failed to send a request or to get its response; the inner exception says why
    /// (a <see cref="System.Net.WebException"/>, with the response when the server answered with an error status).
    /// </summary>
    [Serializable]
    public class HttpStageProcessingException : HttpProcessingException
    {
        public HttpStageProcessingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
