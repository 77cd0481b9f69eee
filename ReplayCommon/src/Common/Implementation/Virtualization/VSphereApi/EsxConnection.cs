using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Replay.Logging;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A logged-in session with the web service of an ESXi server or vCenter ("https://server:port/sdk"). The SHA-1
    /// thumbprint of the server's certificate is kept for the virtual disk library, which checks the server by it.
    /// </summary>
    public sealed class EsxConnection : IEsxConnection
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly ManagedObjectReference ServiceInstance = new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" };

        private readonly ThumbprintCapturingVimService _service;
        private string _userName;
        private string _password;

        public EsxConnection(string server, int port, TimeSpan timeout)
        {
            _service = new ThumbprintCapturingVimService
            {
                Url = string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/sdk", server, port > 0 ? port : 443),
                CookieContainer = new CookieContainer(),
                Timeout = (int)Math.Min(int.MaxValue, Math.Max(1, timeout.TotalMilliseconds))
            };
        }

        public VimService Service
        {
            get { return _service; }
        }

        public ServiceContent ServiceContent { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Thumbprint of the server's certificate as "AA:BB:...", once a call has been made.
        /// </summary>
        public string SslThumbprint
        {
            get { return _service.SslThumbprint; }
        }

        public UserSession Login(string userName, string password)
        {
            ServiceContent = _service.RetrieveServiceContent(ServiceInstance);
            var session = _service.Login(ServiceContent.sessionManager, userName, password, null);
            _userName = userName;
            _password = password;
            IsConnected = true;
            _logger.Debug("Logged in to '{0}' ({1} {2}) as '{3}'", _service.Url, ServiceContent.about == null ? null : ServiceContent.about.fullName, ServiceContent.about == null ? null : ServiceContent.about.apiType, userName);
            return session;
        }

        public void RefreshConnection(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_userName == null)
            {
                throw new InvalidOperationException("The connection to " + _service.Url + " was never logged in");
            }

            if (IsConnected)
            {
                try
                {
                    // The current session is null once the server has dropped it.
                    var userSession = _service.RetrievePropertiesEx(ServiceContent.propertyCollector, new[]
                    {
                        new PropertyFilterSpec
                        {
                            propSet = new[] { new PropertySpec { type = "SessionManager", pathSet = new[] { "currentSession" } } },
                            objectSet = new[] { new ObjectSpec { obj = ServiceContent.sessionManager } }
                        }
                    }, new RetrieveOptions());
                    if (userSession != null && userSession.objects != null && userSession.objects.Any(o => o.propSet != null && o.propSet.Any(p => p.val != null)))
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    _logger.DebugException(e, "The session with '{0}' does not answer; logging in again", _service.Url);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            Login(_userName, _password);
        }

        public void Dispose()
        {
            if (IsConnected)
            {
                IsConnected = false;
                try
                {
                    _service.Logout(ServiceContent.sessionManager);
                }
                catch (Exception e)
                {
                    _logger.DebugException(e, "Logout from '{0}' failed", _service.Url);
                }
            }

            _service.Dispose();
        }

        private sealed class ThumbprintCapturingVimService : VimService
        {
            public string SslThumbprint { get; private set; }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                var request = base.GetWebRequest(uri);
                var httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    // ESXi hosts usually have self-signed certificates: the certificate is taken as it is, and its
                    // thumbprint is what the virtual disk library later checks the host by.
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
}
