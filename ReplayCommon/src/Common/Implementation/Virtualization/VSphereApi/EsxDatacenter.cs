using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A datacenter of the inventory.
    /// </summary>
    public class EsxDatacenter : EsxObjectBase, IEsxDatacenter
    {
        public EsxDatacenter(string id, string name, string parentId, string vmFolderId, string hostFolderId, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
            VmFolderId = vmFolderId;
            HostFolderId = hostFolderId;
        }

        public string VmFolderId { get; private set; }

        public string HostFolderId { get; private set; }

        /// <summary>
        /// The compute resources that lie below the datacenter in the inventory (in its host folder or its subfolders).
        /// </summary>
        public IEnumerable<IEsxComputeResource> ComputeResources
        {
            get
            {
                if (AllObjects == null)
                {
                    return Enumerable.Empty<IEsxComputeResource>();
                }

                return AllObjects.Select(pair => pair.Value).OfType<EsxComputeResource>().Where(cr => cr.IsDescendantOf(this)).ToList();
            }
        }
    }
}
