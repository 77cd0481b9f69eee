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
    }
}
