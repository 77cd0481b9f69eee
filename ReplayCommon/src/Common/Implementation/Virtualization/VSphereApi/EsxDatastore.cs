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
                Capacity = summary.capacity;
                FreeSpace = summary.freeSpace;
                IsAccessible = summary.accessible;
                FileSystemType = ParseType(summary.type);
            }
        }

        public long Capacity { get; private set; }

        public long FreeSpace { get; private set; }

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
