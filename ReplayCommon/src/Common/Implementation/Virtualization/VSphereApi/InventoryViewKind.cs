namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Which tree of the inventory to walk: hosts and clusters, or virtual machines and templates.
    /// </summary>
    public enum InventoryViewKind
    {
        HostsAndClusters,

        VirtualMachinesAndTemplates,

        Storage
    }
}
