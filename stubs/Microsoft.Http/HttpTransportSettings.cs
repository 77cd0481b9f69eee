// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Http
{
    /// <summary>
    /// How a client's requests go over the wire.
    /// </summary>
    public class HttpTransportSettings
    {
        public HttpTransportSettings()
        {
            AllowWriteStreamBuffering = true;
            ClientCertificates = new X509CertificateCollection();
        }

        public bool PreAuthenticate { get; set; }

        public bool AllowWriteStreamBuffering { get; set; }

        public bool SendChunked { get; set; }

        public X509CertificateCollection ClientCertificates { get; private set; }

        /// <summary>
        /// How long connecting and getting the response may take; none: the system's default.
        /// </summary>
        public TimeSpan? ConnectionTimeout { get; set; }

        /// <summary>
        /// How long one read or write of the body may take; none: the system's default.
        /// </summary>
        public TimeSpan? ReadWriteTimeout { get; set; }
    }
}
