/*
 * Builds the callback settings a core sends to agents: the core id, the port of the service base
 * address, two fixed URI templates and the core's own IP addresses. The addresses come from the
 * network adapters in the common metadata and are kept only for connected, enabled adapters.
 * IPAddressComparer then ranks them so that addresses with either listed prefix come first, and
 * the first entry becomes the preferable address.
 */
namespace Replay.Core.Implementation.CoreCallback
{
    #region Namespace Imports

    
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Agent.Contracts.CoreCallback;
    using Replay.Common.Contracts.ApplicationId;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Network;
    using Replay.Core.Contracts.CoreCallback;
    using Replay.ServiceHost.Contracts.Certificates;
    using Replay.ServiceHost.Contracts.Hosting;

    #endregion

    /// <summary>
    /// Represents <see cref="CoreCallbackServiceConfiguration"/> factory class.
    /// </summary>
    public class CoreCallbackServiceConfigurationFactory : ICoreCallbackServiceConfigurationFactory
    {
        /// <summary>
        /// The common metadata service
        /// </summary>
        private readonly ICommonMetadataService _commonMetadataService;

        /// <summary>
        /// The application identifier service
        /// </summary>
        private readonly IApplicationIdService _applicationIdService;

        /// <summary>
        /// The service host
        /// </summary>
        private readonly IServiceHost _serviceHost;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreCallbackServiceConfigurationFactory"/> class.
        /// </summary>
        /// <param name="commonMetadataService">The common metadata service.</param>
        /// <param name="applicationIdService">The application identifier service.</param>
        /// <param name="serviceHost">The service host.</param>
        public CoreCallbackServiceConfigurationFactory(
            ICommonMetadataService commonMetadataService,
            IApplicationIdService applicationIdService,
            IServiceHost serviceHost)
        {
            _commonMetadataService = commonMetadataService;
            _serviceHost = serviceHost;
            _applicationIdService = applicationIdService;
        }

        /// <summary>
        /// Creates a <see cref="CoreCallbackServiceConfiguration"/>.
        /// </summary>
        /// <returns>A <see cref="CoreCallbackServiceConfiguration"/> instance containing the settings to send to agents.</returns>
        public CoreCallbackServiceConfiguration Create()
        {
            // The port is parsed from the host's service base address by UriBuilder and cast to
            // uint. Both templates are formatted with the invariant culture, so they do not vary
            // with the machine's locale.
            var configuration = new CoreCallbackServiceConfiguration
                                   {
                                       CoreId = _applicationIdService.CoreId.ToString(),
                                       Interval = 10000,
                                       PerformCallback = true,
                                       Port = (uint)new UriBuilder(_serviceHost.Configuration.ServiceBaseAddress).Port,
                                       VerifyConnectUriTemplate = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/api/core/corecallback/connect", "ralridor"),
                                       UriTemplate = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/api/core/corecallback/agentprotectionrequest", "ralridor")
                                   };
            var addresses = GetCoreAddresses();

            foreach (var address in addresses)
            {
                configuration.IPAddressCollection.Add(address);
            }

            // Takes the first entry of the collection. After the sorted addresses are appended,
            // this is the top-ranked address unless the collection already held entries. First
            // throws InvalidOperationException when the collection is empty.
            configuration.PreferableIPAddress = configuration.IPAddressCollection.First().IPAddress;

            return configuration;
        }

        /// <summary>
        /// Ranks by prefix only: an address that starts with either constant sorts before one that
        /// starts with neither, and any other pair compares equal.
        /// </summary>
        private class IPAddressComparer : IComparer<IPAddress>
        {
            private const string InternalAddressPrefix1 = "10.10";

            private const string InternalAddressPrefix2 = "192.168";

            public int Compare(IPAddress x, IPAddress y)
            {
                if ((x.Address.StartsWith(InternalAddressPrefix1, StringComparison.OrdinalIgnoreCase) || x.Address.StartsWith(InternalAddressPrefix2, StringComparison.OrdinalIgnoreCase)) && (!y.Address.StartsWith(InternalAddressPrefix1, StringComparison.OrdinalIgnoreCase) && !y.Address.StartsWith(InternalAddressPrefix2, StringComparison.OrdinalIgnoreCase)))
                {
                    return -1;
                }
                else if ((y.Address.StartsWith(InternalAddressPrefix1, StringComparison.OrdinalIgnoreCase) || y.Address.StartsWith(InternalAddressPrefix2, StringComparison.OrdinalIgnoreCase)) && (!x.Address.StartsWith(InternalAddressPrefix1, StringComparison.OrdinalIgnoreCase) && !x.Address.StartsWith(InternalAddressPrefix2, StringComparison.OrdinalIgnoreCase)))
                {
                    return 1;
                }

                // Reached when both addresses have a prefix or neither does. List.Sort is not
                // stable, so equal addresses may not keep their adapter order.
                return 0;
            }
        }

        private IEnumerable<IPAddressEntry> GetCoreAddresses()
        {
            var metadata = new CommonMetadata();
            // An empty metadata object is passed to the service, and its NetworkAdapters are read
            // afterwards; no agent descriptor summary is requested.
            _commonMetadataService.GetCommonMetadata(metadata, retrieveAgentDescriptorSummary: false);

            var result = new List<IPAddress>(
                metadata.NetworkAdapters
                    .Where(x => x.Status == NetworkConnectionStatus.Connected && x.IsEnabled && !x.IPAddresses.Contains("127.0.0.1"))
                    .SelectMany(
                        x =>
                        {
                            // Copies the adapter's address collection into an array sized to its
                            // Count, so SelectMany receives one string per address.
                            var ipAddresses = new string[x.IPAddresses.Count];
                            x.IPAddresses.CopyTo(ipAddresses, 0);

                            return ipAddresses;
                        })
                    .Select(x => new IPAddress { Address = x }));
            result.Sort(new IPAddressComparer());

            // The projection is lazy over the sorted list, so callers get the entries in ranked
            // order.
            return result.Select(x => new IPAddressEntry { IPAddress = x.Address });
        }
    }
}
