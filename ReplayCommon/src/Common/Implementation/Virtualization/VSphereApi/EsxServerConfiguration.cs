namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// What kind of server a connection is to.
    /// </summary>
    public class EsxServerConfiguration
    {
        /// <summary>
        /// True for a vCenter, false for a standalone ESXi host.
        /// </summary>
        public bool IsVcenter { get; set; }

        public string InstanceUuid { get; set; }
    }
}
