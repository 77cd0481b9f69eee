/*
 * A list of storage volume summaries that serializes as a named data contract collection and is
 * what GetAllStorageVolumesSummary returns; the second constructor copies the given items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [CollectionDataContract(Name = "storageVolumeSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StorageVolumeSummaryCollection : List<StorageVolumeSummary>
    {
        public StorageVolumeSummaryCollection()
        {
        }

        public StorageVolumeSummaryCollection(IEnumerable<StorageVolumeSummary> items)
            : base(items)
        {
        }
    }
}
