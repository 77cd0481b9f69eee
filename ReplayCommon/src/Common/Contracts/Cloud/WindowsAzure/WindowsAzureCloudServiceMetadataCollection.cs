/*
 * Provides a serializable list of cloud service metadata, the type that ListCloudServices returns;
 * the second constructor copies the given sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [CollectionDataContract(Name = "windowsAzureCloudServiceMetadataCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureCloudServiceMetadataCollection : List<WindowsAzureCloudServiceMetadata>
    {
        public WindowsAzureCloudServiceMetadataCollection()
        {
        }

        public WindowsAzureCloudServiceMetadataCollection(IEnumerable<WindowsAzureCloudServiceMetadata> items)
            : base(items)
        {
        }

    }
}
