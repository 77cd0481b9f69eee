using System;
using System.Globalization;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// What the Core reads from the backing of a virtual disk, whichever kind of backing it is (flat, sparse,
    /// space-efficient sparse or raw device mapping).
    /// </summary>
    public static class VirtualDiskExtensions
    {
        /// <summary>
        /// The id of the disk: its uuid in GUID form, e.g. "6000c298-5f1e-2b47-8f04-0e5b3ad2ce64".
        /// </summary>
        public static string GetId(this VirtualDisk disk)
        {
            var uuid = disk.GetUuid();
            Guid id;
            if (!string.IsNullOrEmpty(uuid) && Guid.TryParse(uuid, out id))
            {
                return id.ToString();
            }

            // A backing without a uuid is named after its controller and unit instead.
            return string.Format(CultureInfo.InvariantCulture, "{0:x8}-0000-0000-0000-{1:x12}", disk.controllerKey, disk.unitNumber);
        }

        public static string GetUuid(this VirtualDisk disk)
        {
            return Read(disk.backing, b => b.uuid, b => b.uuid, b => b.uuid, b => b.uuid);
        }

        /// <summary>
        /// The changed block tracking id of the disk, or null when tracking is off.
        /// </summary>
        public static string GetChangeId(this VirtualDisk disk)
        {
            return Read(disk.backing, b => b.changeId, b => b.changeId, b => b.changeId, b => b.changeId);
        }

        public static string GetContentId(this VirtualDisk disk)
        {
            return Read(disk.backing, b => b.contentId, b => b.contentId, b => b.contentId, b => b.contentId);
        }

        /// <summary>
        /// The path of the disk's file in datastore form, e.g. "[datastore1] vm/vm.vmdk".
        /// </summary>
        public static string GetFileName(this VirtualDisk disk)
        {
            var backing = disk.backing as VirtualDeviceFileBackingInfo;
            return backing == null ? null : backing.fileName;
        }

        public static string GetDatastoreId(this VirtualDisk disk)
        {
            var backing = disk.backing as VirtualDeviceFileBackingInfo;
            return backing == null || backing.datastore == null ? null : backing.datastore.Value;
        }

        /// <summary>
        /// The first disk of the chain of parents (delta disks) of the disk; null if the disk has no parent.
        /// </summary>
        public static VirtualDeviceFileBackingInfo GetRootParent(this VirtualDisk disk)
        {
            VirtualDeviceFileBackingInfo root = null;
            var parent = GetParent(disk.backing);
            while (parent != null)
            {
                root = parent;
                parent = GetParent(parent);
            }

            return root;
        }

        /// <summary>
        /// True for independent disks, which snapshots leave out and so can't be backed up.
        /// </summary>
        public static bool IsIndependent(this VirtualDisk disk)
        {
            var diskMode = Read(disk.backing, b => b.diskMode, b => b.diskMode, b => b.diskMode, b => b.diskMode);
            return diskMode != null && diskMode.StartsWith("independent", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True if asking for the changed areas since "*" gives the allocated areas of the disk: thin and sparse
        /// disks. For other disks every block counts as allocated.
        /// </summary>
        public static bool SupportsAllocatedBlocksQuery(this VirtualDisk disk)
        {
            var flat = disk.backing as VirtualDiskFlatVer2BackingInfo;
            if (flat != null)
            {
                return flat.thinProvisionedSpecified && flat.thinProvisioned;
            }

            return disk.backing is VirtualDiskSparseVer2BackingInfo || disk.backing is VirtualDiskSeSparseBackingInfo;
        }

        /// <summary>
        /// Throws for disks the virtual disk library can't read through a snapshot: raw device mappings in
        /// physical compatibility mode and backings that are not files.
        /// </summary>
        public static void CheckBackingInfoType(this VirtualDisk disk)
        {
            var rdm = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            if (rdm != null && string.Equals(rdm.compatibilityMode, "physicalMode", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                    "Virtual disk '{0}' is a raw device mapping in physical compatibility mode, which cannot be backed up through a snapshot.", rdm.fileName));
            }

            if (!(disk.backing is VirtualDeviceFileBackingInfo))
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                    "Virtual disk '{0}' has a backing of type '{1}', which is not supported.",
                    disk.deviceInfo == null ? disk.key.ToString(CultureInfo.InvariantCulture) : disk.deviceInfo.label,
                    disk.backing == null ? "none" : disk.backing.GetType().Name));
            }
        }

        private static VirtualDeviceFileBackingInfo GetParent(VirtualDeviceBackingInfo backing)
        {
            var flat = backing as VirtualDiskFlatVer2BackingInfo;
            if (flat != null)
            {
                return flat.parent;
            }

            var sparse = backing as VirtualDiskSparseVer2BackingInfo;
            if (sparse != null)
            {
                return sparse.parent;
            }

            var seSparse = backing as VirtualDiskSeSparseBackingInfo;
            if (seSparse != null)
            {
                return seSparse.parent;
            }

            var rdm = backing as VirtualDiskRawDiskMappingVer1BackingInfo;
            return rdm == null ? null : rdm.parent;
        }

        private static string Read(
            VirtualDeviceBackingInfo backing,
            Func<VirtualDiskFlatVer2BackingInfo, string> flat,
            Func<VirtualDiskSparseVer2BackingInfo, string> sparse,
            Func<VirtualDiskSeSparseBackingInfo, string> seSparse,
            Func<VirtualDiskRawDiskMappingVer1BackingInfo, string> rdm)
        {
            if (backing is VirtualDiskFlatVer2BackingInfo)
            {
                return flat((VirtualDiskFlatVer2BackingInfo)backing);
            }

            if (backing is VirtualDiskSparseVer2BackingInfo)
            {
                return sparse((VirtualDiskSparseVer2BackingInfo)backing);
            }

            if (backing is VirtualDiskSeSparseBackingInfo)
            {
                return seSparse((VirtualDiskSeSparseBackingInfo)backing);
            }

            if (backing is VirtualDiskRawDiskMappingVer1BackingInfo)
            {
                return rdm((VirtualDiskRawDiskMappingVer1BackingInfo)backing);
            }

            return null;
        }
    }
}
