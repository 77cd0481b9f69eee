using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A compute resource (a cluster or a standalone host) of a datacenter.
    /// </summary>
    public interface IEsxComputeResource : IEsxObject
    {
        /// <summary>
        /// Id of the compute resource's root resource pool.
        /// </summary>
        string ResourcePoolId { get; }

        bool IsCluster { get; }

        /// <summary>
        /// The datastores the compute resource's hosts can reach.
        /// </summary>
        IEnumerable<IEsxDatastore> Datastores { get; }
    }
}
