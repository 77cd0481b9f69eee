namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Whether a Hyper-V machine stands alone on its host or is a resource of a failover cluster
    /// (then its owner node may be another host).
    /// </summary>
    public enum VirtualMachineResourceType
    {
        Standalone = 0,
        ClusterResource,
    }
}
