/*
 * Holds one session with a vSphere web service. Login fetches the service content, logs in and
 * remembers the credentials. RefreshConnection later asks the property collector whether the
 * session still exists and logs in again with the remembered credentials when it has lapsed.
 * Dispose logs out if connected and then disposes the service in every case. ServiceContent is
 * only set by Login, so the session check, the refresh and the logout depend on Login having run
 * first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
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
        /// <summary>
        /// Fixed reference to the root ServiceInstance object, from which RetrieveServiceContent
        /// obtains the session manager and property collector references.
        /// </summary>
        private static readonly ManagedObjectReference ServiceInstance = new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" };

        private readonly VimService _service;
        /// <summary>
        /// Kept by Login so RefreshConnection can log in again; a null user name means Login was
        /// never called.
        /// </summary>
        private string _userName;
        private string _password;

        public EsxConnection(string server, int port, TimeSpan timeout)
            : this(new VimServiceFactory().Create(server, port, timeout))
        {
        }

        public EsxConnection(VimService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            _service = service;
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
            get
            {
                var capturingService = _service as ThumbprintCapturingVimService;
                // A service that does not capture thumbprints gives null.
                return capturingService == null ? null : capturingService.SslThumbprint;
            }
        }

        public UserSession Login(string userName, string password)
        {
            _userName = userName;
            _password = password;
            // The service content must be fetched first because the login call needs its session
            // manager reference; IsConnected is set only after Login returns, so a failed login
            // leaves it unchanged.
            ServiceContent = _service.RetrieveServiceContent(ServiceInstance);
            var session = _service.Login(ServiceContent.sessionManager, userName, password, null);
            IsConnected = true;
            _logger.Debug("Logged in to '{0}' ({1} {2}) as '{3}'", _service.Url, ServiceContent.about == null ? null : ServiceContent.about.fullName, ServiceContent.about == null ? null : ServiceContent.about.apiType, userName);
            return session;
        }

        public void RefreshConnection(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is only checked before any server call; a connected session the server
            // still reports is kept without logging in again.
            if (IsConnected && IsSessionActive())
            {
                return;
            }

            if (_userName == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "There is no login to renew the session with '{0}'.", _service.Url));
            }

            _logger.Debug("Session with '{0}' has ended; logging in again", _service.Url);
            // Cleared before logging in again so that, if Login throws, the connection is not
            // reported as connected and Dispose skips the logout.
            IsConnected = false;
            Login(_userName, _password);
        }

        /// <summary>
        /// The session is active while the server still reports a current session for it.
        /// </summary>
        private bool IsSessionActive()
        {
            try
            {
                var spec = new PropertyFilterSpec
                {
                    propSet = new[] { new PropertySpec { type = "SessionManager", pathSet = new[] { "currentSession" }, all = false, allSpecified = true } },
                    objectSet = new[] { new ObjectSpec { obj = ServiceContent.sessionManager, skip = false, skipSpecified = true } }
                };
                var result = _service.RetrievePropertiesEx(ServiceContent.propertyCollector, new[] { spec }, new RetrieveOptions());
                // Any non-null property value counts as a live session; an empty result, or an
                // exception caught below, counts as ended and makes RefreshConnection log in
                // again.
                return result != null && result.objects != null
                    && result.objects.Any(o => o.propSet != null && o.propSet.Any(p => p.val != null));
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Session check with '{0}' failed", _service.Url);
                return false;
            }
        }

        public void Dispose()
        {
            if (IsConnected)
            {
                // Cleared first so a repeated Dispose does not log out twice; a failed logout is
                // only logged, so the service is still disposed.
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
    }
}
