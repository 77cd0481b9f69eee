using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;

namespace Replay.Common.Implementation.Virtualization.ESXi
{
    /// <summary>
    /// Picks the datastore a disk of an exported machine goes to, by the location's allocation policy.
    /// </summary>
    public static class EsxDataStoreSelector
    {
        /// <summary>
        /// WithVM: the machine's datastore. ManualPerDisk and PerVirtualDisk: the datastore mapped to the disk, else the
        /// machine's. Automatic: the machine's datastore while it has room for the size, else the datastore with the
        /// most free space (which may still be too small; the free space checks report that).
        /// </summary>
        public static string GetDataStoreId(uint diskNumber, string defaultDatastoreId, ulong requiredSize, VmwareEsxVirtualMachineLocation location, IDictionary<IEsxDatastore, ulong> dataStoresWithFreeSize)
        {
            var policy = location == null ? VmwareEsxDiskAllocation.WithVM : location.AllocationPolicy;
            switch (policy)
            {
                case VmwareEsxDiskAllocation.ManualPerDisk:
                case VmwareEsxDiskAllocation.PerVirtualDisk:
                    var mapping = location.DiskStorageMappings == null ? null : location.DiskStorageMappings.FirstOrDefault(m => m.DiskNumber == diskNumber);
                    return mapping == null || string.IsNullOrEmpty(mapping.DatastoreId) ? defaultDatastoreId : mapping.DatastoreId;
                case VmwareEsxDiskAllocation.Automatic:
                    if (dataStoresWithFreeSize == null || dataStoresWithFreeSize.Count == 0)
                    {
                        return defaultDatastoreId;
                    }

                    var defaultDatastore = dataStoresWithFreeSize.FirstOrDefault(pair => string.Equals(pair.Key.Id, defaultDatastoreId, StringComparison.OrdinalIgnoreCase));
                    if (defaultDatastore.Key != null && defaultDatastore.Value >= requiredSize)
                    {
                        return defaultDatastore.Key.Id;
                    }

                    return dataStoresWithFreeSize.OrderByDescending(pair => pair.Value).First().Key.Id;
                default:
                    return defaultDatastoreId;
            }
        }
    }
}
