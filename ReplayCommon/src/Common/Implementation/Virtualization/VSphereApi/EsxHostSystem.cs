/*
 * Holds an ESXi host's state as read from the inventory. Its connection state, maintenance flag
 * and product version are fixed at construction, while CpuInfo can be set afterwards. GetSummary
 * reduces the host to a name, a version and a supported flag, and ParseConnectionState turns the
 * server's state text into the enum.
 */
using System;
using Replay.Common.Contracts.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// An ESXi host of the inventory, as the last refresh found it.
    /// </summary>
    public class EsxHostSystem : EsxObjectBase, IEsxHostSystem
    {
        private readonly bool _inMaintenanceMode;

        public EsxHostSystem(string id, string name, string parentId, EsxHostSystemConnectionState connectionState, bool inMaintenanceMode, Version productVersion, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
            ConnectionState = connectionState;
            _inMaintenanceMode = inMaintenanceMode;
            ProductVersion = productVersion;
        }

        public EsxHostSystemConnectionState ConnectionState { get; private set; }

        public Version ProductVersion { get; private set; }

        /// <summary>
        /// The host's processors as the inventory read them ("hardware.cpuInfo").
        /// </summary>
        public VimApi.HostCpuInfo CpuInfo { get; set; }

        public EsxHostSystemSummary GetSummary()
        {
            // A host with no known version (null) counts as supported; otherwise its version must
            // be at least the minimum version for protection, e.g. a version equal to that minimum
            // passes.
            return new EsxHostSystemSummary
            {
                Name = Name,
                ProductVersion = ProductVersion,
                IsSupportedVersion = ProductVersion == null || ProductVersion >= EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion
            };
        }

        public bool IsMaintenanceModeEnabled()
        {
            return _inMaintenanceMode;
        }

        public static EsxHostSystemConnectionState ParseConnectionState(string state)
        {
            // The match is exact and case-sensitive: "connected" and "notResponding" map as named,
            // while any other text, null included, gives Disconnected.
            switch (state)
            {
                case "connected":
                    return EsxHostSystemConnectionState.Connected;
                case "notResponding":
                    return EsxHostSystemConnectionState.NotResponding;
                default:
                    return EsxHostSystemConnectionState.Disconnected;
            }
        }
    }
}
