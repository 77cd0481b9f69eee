using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A host of a vCenter: id, name and version.
    /// </summary>
    public class HostSystemInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public Version ProductVersion { get; set; }

        /// <summary>
        /// The host's processors (packages, cores, threads) as it reports them; null when it did not.
        /// </summary>
        public VimApi.HostCpuInfo ServerCpuInfo { get; set; }
    }
}
