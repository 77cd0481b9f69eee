using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// Where a virtual machine's files lie: its usage of each datastore.
    /// </summary>
    public class EsxStorageInfo
    {
        public EsxStorageInfo()
        {
            UsageOnDatastores = new List<EsxUsageOnDatastoreInfo>();
        }

        public List<EsxUsageOnDatastoreInfo> UsageOnDatastores { get; set; }
    }
}
