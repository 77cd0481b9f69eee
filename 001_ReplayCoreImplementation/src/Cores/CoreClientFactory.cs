namespace Replay.Core.Implementation.Cores
{
    #region Namespace Imports

    
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Client;
    using Replay.Core.Contracts.Cores;
    using Replay.Core.Contracts.Settings;
    using Replay.ServiceHost.Contracts.Certificates;
    using WCFClientBase;

    #endregion

    /// <summary>
    /// Represents the Core client factory class.
    /// </summary>
    public class CoreClientFactory : ICoreClientFactory
    {
        /// <summary>
        /// The client timeout settings name
        /// </summary>
        internal const string ClientTimeoutSettingsName = "ClientTimeoutSettings";

        /// <summary>
        /// The generated Core client factory
        /// </summary>
        private readonly Replay.Core.Client.ICoreClientFactory _generatedCoreClientFactory;

        /// <summary>
        /// The certificate service
        /// </summary>
        private readonly ICertificateService _certificateService;

        /// <summary>
        /// The core settings service
        /// </summary>
        private readonly ICoreSettingsService _coreSettingsService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreClientFactory"/> class.
        /// </summary>
        /// <param name="generatedCoreClientFactory">The generated core client factory.</param>
        /// <param name="certificateService">The certificate service.</param>
        /// <param name="coreSettingsService">The core settings service.</param>
        public CoreClientFactory(Replay.Core.Client.ICoreClientFactory generatedCoreClientFactory, ICertificateService certificateService, ICoreSettingsService coreSettingsService) 
        {
            // Dependencies are stored as given; every client built later reads timeout settings
            // and the certificate through them at creation time.
            _generatedCoreClientFactory = generatedCoreClientFactory;
            _certificateService = certificateService;
            _coreSettingsService = coreSettingsService;
        }

        /// <summary>
        /// Get core client.
        /// </summary>
        /// <param name="uri">Core WCF service Uri.</param>
        /// <returns>Core client instance.</returns>
        public ICoreClient Create(Uri uri)
        {
            // Without credentials the client keeps whatever authentication the generated client
            // starts with.
            return GetGeneratedClient(uri, null);
        }

        /// <summary>
        /// Get core client.
        /// </summary>
        /// <param name="uri">Core WCF service Uri.</param>
        /// <param name="credentials">Credentials.</param>
        /// <returns>
        /// Core client instance.
        /// </returns>
        public ICoreClient Create(Uri uri, CoreCredentials credentials)
        {
            return GetGeneratedClient(uri, credentials);
        }

        /// <summary>
        /// Returns remote core client timeout settings from configuration.
        /// </summary>
        /// <returns>Core client timeout settings.</returns>
        public ClientTimeoutSettings GetDefaultTimeoutSettings()
        {
            // Configuration is read again on every call, so a changed timeout setting applies to
            // the next client created, not to clients already handed out.
            CoreSettings coreSettings = _coreSettingsService.ReadConfiguration();
            ClientTimeoutSettings timeoutSettings = coreSettings.ClientTimeoutSettings;

            return timeoutSettings;
        }

        /// <summary>
        /// Set authentication credentials.
        /// </summary>
        /// <param name="credentials">Credentials.</param>
        /// <param name="generatedCoreClient">Agent client.</param>
        private static void SetCredentials(CoreCredentials credentials, IClientAuthentication generatedCoreClient)
        {
            // Null credentials leave the client untouched.
            if (credentials != null)
            {
                if (credentials.UseCoreServiceCredentials)
                {
                    // Runs as the service account, so UserName and password are ignored.
                    generatedCoreClient.UseDefaultCredentials();
                }
                else
                {
                    NetworkCredential networkCredential;
                    if (!string.IsNullOrEmpty(credentials.UserName) && credentials.UserName.Contains("\\"))
                    {
                        int index = credentials.UserName.IndexOf("\\", StringComparison.OrdinalIgnoreCase);
                        networkCredential = new NetworkCredential(credentials.UserName.Substring(index + 1), credentials.PasswordDecrypted, credentials.UserName.Substring(0, index));
                    }
                    else
                    {
                        // Without a backslash no domain is passed, and null or empty user names
                        // reach NetworkCredential as is.
                        networkCredential = new NetworkCredential(credentials.UserName, credentials.PasswordDecrypted);
                    }

                    generatedCoreClient.UseSpecificCredentials(networkCredential);
                }
            }
        }

        /// <summary>
        /// Get generated core client.
        /// </summary>
        /// <param name="uri">Core WCF service URI.</param>
        /// <param name="credentials">Credentials.</param>
        /// <returns>Core client instance.</returns>
        private ICoreClient GetGeneratedClient(Uri uri, CoreCredentials credentials)
        {
            // Get Core client
            ICoreClient generatedIAgentClient = _generatedCoreClientFactory.Create(uri);

            // Set timeout
            generatedIAgentClient.TimeoutSettings = GetDefaultTimeoutSettings();

            // Set credentials
            SetCredentials(credentials, generatedIAgentClient);

            // Add certificate for communication
            X509Certificate2 certificate = _certificateService.GetClientCertificate();

            // A missing client certificate fails the whole creation, even though timeouts and
            // credentials are already set. The half-built client is not returned.
            if (certificate == null)
            {
                throw new ArgumentException(CoresLocalization.InvalidCoreClientCertificate);
            }

            // The certificate is added after the credentials, so both authenticate the same
            // client.
            generatedIAgentClient.ClientCertificates.Add(certificate);

            return generatedIAgentClient;
        }
    }
}
