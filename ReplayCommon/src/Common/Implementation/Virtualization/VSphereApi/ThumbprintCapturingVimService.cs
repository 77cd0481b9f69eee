using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A web service client that takes the server's certificate as it is and keeps its SHA-1 thumbprint: ESXi hosts
    /// usually have self-signed certificates, and the virtual disk library later checks the host by the thumbprint.
    /// </summary>
    public sealed class ThumbprintCapturingVimService : VimService
    {
        /// <summary>
        /// Thumbprint of the server's certificate as "AA:BB:...", once a call has been made.
        /// </summary>
        public string SslThumbprint { get; private set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            var request = base.GetWebRequest(uri);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.ServerCertificateValidationCallback = CaptureThumbprint;
            }

            return request;
        }

        private bool CaptureThumbprint(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate != null)
            {
                var hash = certificate.GetCertHash();
                SslThumbprint = string.Join(":", hash.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }

            return true;
        }
    }
}
