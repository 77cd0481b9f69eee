using System;
using Replay.Common.Contracts.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// An ESXi host of the inventory.
    /// </summary>
    public interface IEsxHostSystem : IEsxObject
    {
        EsxHostSystemConnectionState ConnectionState { get; }

        /// <summary>
        /// Version of ESXi on the host; null if the host did not report it.
        /// </summary>
        Version ProductVersion { get; }

        EsxHostSystemSummary GetSummary();

        bool IsMaintenanceModeEnabled();
    }
}
