// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;

namespace Microsoft.Http
{
    /// <summary>
    /// A request that could not be carried out.
    /// </summary>
    [Serializable]
    public class HttpProcessingException : Exception
    {
        public HttpProcessingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
