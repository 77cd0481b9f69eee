namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// The kind of a Windows failover cluster as far as its storage goes: without cluster shared volumes, with the
    /// cluster shared volumes of Windows Server 2008 R2 (folders below the system drive), or with those of later versions.
    /// </summary>
    public enum ClusterType
    {
        None = 0,
        Standard = 1,
        CSV2008R2 = 2,
        CSV = 3,
    }
}
