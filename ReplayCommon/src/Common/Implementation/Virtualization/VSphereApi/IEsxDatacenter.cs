namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A datacenter of the inventory.
    /// </summary>
    public interface IEsxDatacenter : IEsxObject
    {
        string VmFolderId { get; }

        string HostFolderId { get; }
    }
}
