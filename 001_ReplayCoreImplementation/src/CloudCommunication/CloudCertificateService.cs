/*
 * Looks up and caches a client certificate with a private key. GetCloudCertificate holds a lock
 * for the whole lookup, so concurrent callers wait and then share one result. A cached certificate
 * is reused until its NotAfter passes, and then the stores are searched again. FindCertificate
 * searches one personal store read-only and returns its currently valid match that expires last,
 * or null. The public method throws InvalidOperationException when no store yields a certificate.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Settings;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Logging;

namespace Replay.Core.Implementation.CloudCommunication
{
    /// <summary>
    /// Finds the client certificate of this Core for the vendor cloud in the personal certificate
    /// stores (local machine first, then current user): by the thumbprint of the
    /// "CloudCertificateThumbprint" app setting when it is set, otherwise the certificate with a
    /// private key whose subject name is the Core id. The certificate found is kept for later calls.
    /// </summary>
    public class CloudCertificateService : ICloudCertificateService
    {
        public const string CloudCertificateThumbprintSettingName = "CloudCertificateThumbprint";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The order matters: a match in the machine store wins even if the user store holds one
        /// that expires later.
        /// </summary>
        private static readonly StoreLocation[] StoreLocations = { StoreLocation.LocalMachine, StoreLocation.CurrentUser };

        private readonly object _lock = new object();
        private readonly IApplicationConfigService _applicationConfigService;
        private readonly IApplicationIdService _applicationIdService;
        private X509Certificate2 _certificate;

        public CloudCertificateService(IApplicationConfigService applicationConfigService, IApplicationIdService applicationIdService)
        {
            _applicationConfigService = applicationConfigService;
            _applicationIdService = applicationIdService;
        }

        public X509Certificate2 GetCloudCertificate(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lock (_lock)
            {
                // Only NotAfter is checked here. The thumbprint setting and core id are not read
                // again while the cached certificate is valid, so a changed setting is not picked
                // up until it expires.
                if (_certificate != null && DateTime.Now <= _certificate.NotAfter)
                {
                    return _certificate;
                }

                string thumbprint = _applicationConfigService.GetValueFromAppSettings(CloudCertificateThumbprintSettingName);
                // The "D" format writes the GUID as hyphen-separated hex groups without braces, so
                // the subject is "CN=" followed by that text.
                string subjectName = "CN=" + _applicationIdService.CoreId.ToString("D");

                foreach (StoreLocation storeLocation in StoreLocations)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    X509Certificate2 certificate = FindCertificate(storeLocation, thumbprint, subjectName);
                    if (certificate != null)
                    {
                        _logger.Debug("The cloud certificate '{0}' was found in the {1} store.", certificate.Thumbprint, storeLocation);
                        _certificate = certificate;
                        return _certificate;
                    }
                }

                // An empty or missing setting selects the subject search, so the message names
                // whichever value was actually searched for.
                throw new InvalidOperationException(string.IsNullOrEmpty(thumbprint)
                    ? string.Format(CultureInfo.InvariantCulture, "No cloud certificate with the subject '{0}' and a private key was found.", subjectName)
                    : string.Format(CultureInfo.InvariantCulture, "No cloud certificate with the thumbprint '{0}' and a private key was found.", thumbprint));
            }
        }

        private static X509Certificate2 FindCertificate(StoreLocation storeLocation, string thumbprint, string subjectName)
        {
            var store = new X509Store(StoreName.My, storeLocation);
            try
            {
                // OpenExistingOnly stops Open from creating a missing store; the
                // CryptographicException that Open then throws is caught below.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // Spaces are removed from the thumbprint, so a value written in spaced groups such
                // as 'AB CD EF' matches 'ABCDEF'.
                var certificates = string.IsNullOrEmpty(thumbprint)
                    ? store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false)
                    : store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", string.Empty), false);

                // Find is called with validOnly false, so the private key and the date window are
                // checked here. Among several matches, the one that expires last is returned.
                return certificates
                    .Cast<X509Certificate2>()
                    .Where(x => x.HasPrivateKey && DateTime.Now >= x.NotBefore && DateTime.Now <= x.NotAfter)
                    .OrderByDescending(x => x.NotAfter)
                    .FirstOrDefault();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A store that does not exist or cannot be opened holds no certificate.
                return null;
            }
            finally
            {
                // Close runs on every path, including after a failed Open.
                store.Close();
            }
        }
    }
}
