/*
 * Provides a serializable list of disk metadata under its own collection contract name. Nothing
 * here enforces how many entries are marked as system or boot disks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [CollectionDataContract(Name = "cloudVirtualMachineDiskMetadataCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudVirtualMachineDiskMetadataCollection : List<CloudVirtualMachineDiskMetadata>
    {
        public CloudVirtualMachineDiskMetadataCollection()
        {
        }

        public CloudVirtualMachineDiskMetadataCollection(IEnumerable<CloudVirtualMachineDiskMetadata> items)
            : base(items)
        {
        }
    }
}
