namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// What a virtual machine's files take on one datastore.
    /// </summary>
    public class EsxUsageOnDatastoreInfo
    {
        public string DatastoreId { get; set; }

        /// <summary>
        /// Bytes of the machine on the datastore, committed and uncommitted.
        /// </summary>
        public ulong VirtualMachineSize { get; set; }
    }
}
