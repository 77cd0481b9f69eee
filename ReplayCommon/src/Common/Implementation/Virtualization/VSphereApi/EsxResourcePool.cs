/*
 * Holds one resource pool of the read inventory: its id, name, parent and the object store go to
 * the shared base, and it keeps the id of the compute resource that owns it.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A resource pool of the inventory.
    /// </summary>
    public class EsxResourcePool : EsxObjectBase, IEsxResourcePool
    {
        public EsxResourcePool(string id, string name, string parentId, string computeResourceId, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
            ComputeResourceId = computeResourceId;
        }

        public string ComputeResourceId { get; private set; }
    }
}
