using System;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A datastore of the inventory, with the space its summary reported at the last refresh.
    /// </summary>
    public class EsxDatastore : EsxObjectBase, IEsxDatastore
    {
        public EsxDatastore(string id, string parentId, DatastoreSummary summary, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, summary == null ? id : summary.name, parentId, allObjects)
        {
            if (summary != null)
            {
                // The server reports the space as a signed count of bytes; a negative value counts as none.
                Capacity = summary.capacity < 0 ? 0 : (ulong)summary.capacity;
                FreeSpace = summary.freeSpace < 0 ? 0 : (ulong)summary.freeSpace;
                MaintenanceMode = ParseMaintenanceMode(summary.maintenanceMode);
                IsAccessible = summary.accessible;
                FileSystemType = ParseType(summary.type);
            }
        }

        public ulong Capacity { get; private set; }

        public ulong FreeSpace { get; private set; }

        public MaintenanceMode MaintenanceMode { get; private set; }

        /// <summary>
        /// The datastore's maintenance mode as the server names it ("normal", "enteringMaintenance", "inMaintenance");
        /// a server too old to report it (no value) is normal.
        /// </summary>
        public static MaintenanceMode ParseMaintenanceMode(string maintenanceMode)
        {
            switch ((maintenanceMode ?? string.Empty).ToUpperInvariant())
            {
                case "ENTERINGMAINTENANCE":
                    return MaintenanceMode.EnteringMaintenance;
                case "INMAINTENANCE":
                    return MaintenanceMode.InMaintenance;
                default:
                    return MaintenanceMode.Normal;
            }
        }

        public EsxDatastoreFileSystemType FileSystemType { get; private set; }

        public bool IsAccessible { get; private set; }

        public static EsxDatastoreFileSystemType ParseType(string type)
        {
            switch ((type ?? string.Empty).ToUpperInvariant())
            {
                case "VMFS":
                    return EsxDatastoreFileSystemType.Vmfs;
                case "NFS":
                    return EsxDatastoreFileSystemType.Nfs;
                case "NFS41":
                    return EsxDatastoreFileSystemType.Nfs41;
                case "CIFS":
                    return EsxDatastoreFileSystemType.Cifs;
                case "VSAN":
                    return EsxDatastoreFileSystemType.Vsan;
                case "VVOL":
                    return EsxDatastoreFileSystemType.Vvol;
                case "PMEM":
                    return EsxDatastoreFileSystemType.Pmem;
                default:
                    return EsxDatastoreFileSystemType.Unknown;
            }
        }
    }
}
