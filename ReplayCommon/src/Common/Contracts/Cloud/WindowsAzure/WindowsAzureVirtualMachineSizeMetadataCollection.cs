/*
 * Provides a serializable list of size metadata, the type that ListVirtualMachineRoleSizes
 * returns; the second constructor copies the given sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [CollectionDataContract(Name = "windowsAzureVirtualMachineSizeMetadataCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureVirtualMachineSizeMetadataCollection : List<WindowsAzureVirtualMachineSizeMetadata>
    {
        public WindowsAzureVirtualMachineSizeMetadataCollection()
        {
        }

        public WindowsAzureVirtualMachineSizeMetadataCollection(IEnumerable<WindowsAzureVirtualMachineSizeMetadata> items)
            : base(items)
        {
        }

    }
}
