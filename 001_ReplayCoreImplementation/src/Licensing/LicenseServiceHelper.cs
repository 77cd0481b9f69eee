namespace Replay.Core.Implementation.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Limitation;

    /// <summary>
    /// The values of a heartbeat that are read from metadata: addresses, operating system texts,
    /// protected volume sizes, repository usage.
    /// </summary>
    public static class LicenseServiceHelper
    {
        /// <summary>
        /// The first IPv4 address that the host name resolves to; when it does not resolve, the
        /// first address of the metadata; null when neither gives one.
        /// </summary>
        public static string GetIpAddressByHostNameOrMetadata(string hostName, CommonMetadata metadata)
        {
            if (!string.IsNullOrEmpty(hostName))
            {
                try
                {
                    var address = Dns.GetHostAddresses(hostName)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                    if (address != null)
                    {
                        return address.ToString();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ArgumentException)
                {
                }
            }

            return GetFirstMetadataAddress(metadata);
        }

        /// <summary>
        /// The gateway of the network adapter that has the address. The machine metadata carries no
        /// gateways, so the answer is null.
        /// </summary>
        public static string GetGatewayByIp(string ipAddress, CommonMetadata metadata)
        {
            return null;
        }

        /// <summary>
        /// The address of the agent: its host name when that is an address, else the first address
        /// of its metadata, else its host name.
        /// </summary>
        public static string SelectIp(IAgent agent, CommonMetadata metadata)
        {
            string hostName = agent.Descriptor == null ? null : agent.Descriptor.HostName;
            IPAddress parsed;
            if (!string.IsNullOrEmpty(hostName) && IPAddress.TryParse(hostName, out parsed))
            {
                return hostName;
            }

            return GetFirstMetadataAddress(metadata) ?? hostName;
        }

        public static string GetOsString(string osVersion)
        {
            return osVersion ?? string.Empty;
        }

        public static string GetOsString(OperatingSystemFamily osVersion)
        {
            return osVersion.ToString();
        }

        /// <summary>
        /// Adds the used and formatted capacity of the machine's volumes that the protection
        /// configuration names (by guid name) to the two sums.
        /// </summary>
        public static void GetProtectedSizes(
            AgentMetadata metadata,
            AgentProtectionConfiguration protectionConfiguration,
            ref long totalProtectedUsedVolumesSpace,
            ref long totalProtectedVolumesSpace)
        {
            if (metadata == null || metadata.Volumes == null || protectionConfiguration == null)
            {
                return;
            }

            var protectedNames = new HashSet<string>(
                protectionConfiguration.SelectVolumeNames().Where(v => v != null && v.GuidName != null).Select(v => v.GuidName),
                StringComparer.OrdinalIgnoreCase);

            foreach (var volume in metadata.Volumes)
            {
                if (volume != null && volume.Name != null && volume.Name.GuidName != null && protectedNames.Contains(volume.Name.GuidName))
                {
                    totalProtectedUsedVolumesSpace += (long)volume.UsedCapacity;
                    totalProtectedVolumesSpace += (long)volume.FormattedCapacity;
                }
            }
        }

        public static bool GetAgentProtectionPaused(IAgent agent)
        {
            return agent.Configuration != null && agent.Configuration.OfProtection.IsPaused;
        }

        /// <summary>
        /// The usage of the repositories the licence counts (replication-only ones left out).
        /// </summary>
        public static ulong GetRepositoriesUsage(IRepositorySizeCalculator repositorySizeCalculator)
        {
            return repositorySizeCalculator.GetAllEligibleRepositoriesUsage();
        }

        public static ulong GetReplicationRepositoriesUsage(IRepositorySizeCalculator repositorySizeCalculator)
        {
            return repositorySizeCalculator.GetAllReplicationOnlyRepositoriesUsage();
        }

        private static string GetFirstMetadataAddress(CommonMetadata metadata)
        {
            if (metadata == null || metadata.IPAddresses == null)
            {
                return null;
            }

            var address = metadata.IPAddresses.FirstOrDefault(a => a != null && !string.IsNullOrEmpty(a.Address));
            return address == null ? null : address.Address;
        }
    }
}
