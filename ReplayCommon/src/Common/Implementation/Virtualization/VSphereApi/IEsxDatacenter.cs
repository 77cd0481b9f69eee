using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A datacenter of the inventory.
    /// </summary>
    public interface IEsxDatacenter : IEsxObject
    {
        string VmFolderId { get; }

        string HostFolderId { get; }

        /// <summary>
        /// The compute resources (clusters and standalone hosts) of the datacenter.
        /// </summary>
        IEnumerable<IEsxComputeResource> ComputeResources { get; }
    }
}
