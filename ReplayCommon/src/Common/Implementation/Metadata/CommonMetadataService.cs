using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;

namespace Replay.Common.Implementation.Metadata
{
    /// <summary>
    /// Reads addresses out of machine metadata.
    /// </summary>
    public static class CommonMetadataService
    {
        public const string LoopbackAddress = "127.0.0.1";

        /// <summary>
        /// The first usable IPv4 address: of a connected, enabled adapter, physical adapters first;
        /// loopback and link-local (169.254.x.x) addresses are skipped. Without one, the loopback
        /// address is given.
        /// </summary>
        public static IPAddressInfo GetDefaultIPv4Address(ICommonMetadata metadata)
        {
            var adapters = metadata == null || metadata.NetworkAdapters == null
                ? Enumerable.Empty<NetworkAdapter>()
                : metadata.NetworkAdapters.Where(a => a != null);
            var ordered = adapters
                .OrderByDescending(a => a.Status == NetworkConnectionStatus.Connected)
                .ThenByDescending(a => a.IsEnabled)
                .ThenByDescending(a => a.IsPhysical);
            foreach (var adapter in ordered)
            {
                foreach (var text in adapter.IPAddresses ?? new List<string>())
                {
                    IPAddress address;
                    if (IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(address) && !text.StartsWith("169.254.", System.StringComparison.Ordinal))
                    {
                        return new IPAddressInfo { Address = address.ToString(), AdapterName = adapter.Name };
                    }
                }
            }
            return new IPAddressInfo { Address = LoopbackAddress };
        }
    }
}
