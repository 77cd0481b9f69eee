using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// What vSphere reports of an ESXi host.
    /// </summary>
    public class EsxHostSystemSummary
    {
        public string Name { get; set; }

        public Version ProductVersion { get; set; }

        /// <summary>
        /// True if the host's version is one the Core can protect machines on.
        /// </summary>
        public bool IsSupportedVersion { get; set; }
    }
}
