using System;
using System.Globalization;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Communication.Wcf
{
    /// <summary>
    /// Creates WCF channels to a service of the vendor cloud. The service lives at the host address
    /// followed by the contract name without its leading "I" (ICommandsService at
    /// https://host/CommandsService). HTTPS addresses use transport security, and a client
    /// certificate, when given, authenticates the caller.
    /// </summary>
    public class CloudChannelFactory<TCloudService> : ICloudChannelFactory<TCloudService>
        where TCloudService : class, ICloudService
    {
        private const long MaxMessageSize = int.MaxValue;

        private static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(10);

        private readonly Func<string> _hostAddressProvider;

        public CloudChannelFactory(string hostAddress)
            : this(() => hostAddress)
        {
        }

        /// <summary>
        /// The address is asked for each time a channel is created, so a later change is picked up.
        /// </summary>
        public CloudChannelFactory(Func<string> hostAddressProvider)
        {
            if (hostAddressProvider == null)
            {
                throw new ArgumentNullException(nameof(hostAddressProvider));
            }

            _hostAddressProvider = hostAddressProvider;
        }

        public TCloudService CreateChannel()
        {
            return CreateChannel(null);
        }

        public TCloudService CreateChannel(X509Certificate2 clientCertificate)
        {
            Uri serviceUri = GetServiceUri();
            BasicHttpBinding binding = CreateBinding(serviceUri, clientCertificate != null);

            var factory = new ChannelFactory<TCloudService>(binding, new EndpointAddress(serviceUri));
            if (clientCertificate != null)
            {
                factory.Credentials.ClientCertificate.Certificate = clientCertificate;
            }

            return factory.CreateChannel();
        }

        /// <summary>
        /// The address of the service behind the contract.
        /// </summary>
        protected virtual Uri GetServiceUri()
        {
            string hostAddress = _hostAddressProvider();
            if (string.IsNullOrEmpty(hostAddress))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "No host address is known for the cloud service '{0}'.", typeof(TCloudService).Name));
            }

            var baseUri = new Uri(hostAddress.EndsWith("/", StringComparison.Ordinal) ? hostAddress : hostAddress + "/");
            return new Uri(baseUri, GetServiceName());
        }

        private static string GetServiceName()
        {
            string name = typeof(TCloudService).Name;
            return name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]) ? name.Substring(1) : name;
        }

        private static BasicHttpBinding CreateBinding(Uri serviceUri, bool withClientCertificate)
        {
            bool secure = string.Equals(serviceUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            var binding = new BasicHttpBinding(secure ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
                          {
                              MaxReceivedMessageSize = MaxMessageSize,
                              MaxBufferPoolSize = MaxMessageSize,
                              TransferMode = TransferMode.Streamed,
                              SendTimeout = OperationTimeout,
                              ReceiveTimeout = OperationTimeout
                          };

            if (secure && withClientCertificate)
            {
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            }

            return binding;
        }
    }
}
