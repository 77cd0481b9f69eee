using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A compute resource (a cluster or a standalone host) of the inventory.
    /// </summary>
    public class EsxComputeResource : EsxObjectBase, IEsxComputeResource
    {
        public EsxComputeResource(string id, string name, string parentId, string resourcePoolId, bool isCluster, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
            ResourcePoolId = resourcePoolId;
            IsCluster = isCluster;
        }

        /// <summary>
        /// Id of the compute resource's root resource pool.
        /// </summary>
        public string ResourcePoolId { get; private set; }

        public bool IsCluster { get; private set; }

        /// <summary>
        /// The datastores the compute resource's hosts can reach.
        /// </summary>
        public IEnumerable<IEsxDatastore> Datastores { get; set; }
    }
}
