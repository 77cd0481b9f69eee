/*
 * Finds where dynamic volumes lie on an LDM disk by reading, through reflection, the LDM database
 * that the disk library has parsed. GetDiskExtents opens a library manager for the disk and walks
 * each disk group. In each group it picks the member that wraps this very disk and finds that
 * member's disk record. It then follows each of the disk's extent records to a component record
 * and on to a volume record. The helpers read members by name and yield null, or an empty
 * sequence, when a member or its owner is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DiscUtils;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// Dynamic (LDM) disks: whether a disk is one, and where the extents of its volumes are on it. The extents are
    /// read from the LDM database that the disk library parses, which it keeps internal.
    /// </summary>
    public static class DynamicDiskManager
    {
        /// <summary>
        /// Library members are read whether they are public or not.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static bool IsDynamicDisk(VirtualDisk disk)
        {
            return DiscUtils.LogicalDiskManager.DynamicDiskManager.IsDynamicDisk(disk);
        }

        /// <summary>
        /// The extents of dynamic volumes on the disk; empty if the disk is not dynamic or its database can't be read.
        /// </summary>
        public static IList<DynamicVolumeExtent> GetDiskExtents(VirtualDisk disk)
        {
            var result = new List<DynamicVolumeExtent>();
            if (!IsDynamicDisk(disk))
            {
                return result;
            }

            var manager = new DiscUtils.LogicalDiskManager.DynamicDiskManager(disk);
            foreach (var group in Values(Field(manager, "_groups")))
            {
                // The match is by reference, so only the group holding this exact VirtualDisk
                // instance is used; groups without it are skipped.
                var dynamicDisk = Values(Field(group, "_disks")).FirstOrDefault(d => ReferenceEquals(Field(d, "_disk"), disk));
                var records = Values(Field(Field(group, "_database"), "_records")).ToList();
                if (dynamicDisk == null)
                {
                    continue;
                }

                var diskId = Property(dynamicDisk, "Id");
                // The disk record is the one whose GUID string equals the dynamic disk's Id,
                // ignoring case.
                var diskRecord = records.FirstOrDefault(r => r.GetType().Name == "DiskRecord" && string.Equals(Field(r, "DiskGuidString") as string, diskId == null ? null : diskId.ToString(), StringComparison.OrdinalIgnoreCase));
                if (diskRecord == null)
                {
                    continue;
                }

                // Records are indexed by Id so that each extent can be resolved to its component,
                // and that component to its volume.
                var recordsById = records.ToDictionary(r => (ulong)Field(r, "Id"));
                foreach (var extent in records.Where(r => r.GetType().Name == "ExtentRecord" && Equals(Field(r, "DiskId"), Field(diskRecord, "Id"))))
                {
                    object component;
                    object volume;
                    // An extent whose component or volume record is absent is left out.
                    if (!recordsById.TryGetValue((ulong)Field(extent, "ComponentId"), out component)
                        || !recordsById.TryGetValue((ulong)Field(component, "VolumeId"), out volume))
                    {
                        continue;
                    }

                    // Offsets are made absolute: an extent at sector 2048 in a data area starting
                    // at sector 63 yields DiskOffsetLba 2111. The volume GUID is written in braces
                    // after VLG.
                    result.Add(new DynamicVolumeExtent
                    {
                        VolumeIdentity = "VLG" + ((Guid)Field(volume, "VolumeGuid")).ToString("B"),
                        DiskOffsetLba = (long)Field(extent, "DiskOffsetLba") + DataOffset(dynamicDisk),
                        SizeLba = (long)Field(extent, "SizeLba"),
                        OffsetInVolumeLba = (long)Field(extent, "OffsetInVolumeLba")
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Extents count from the start of the disk's data area (the LDM public region).
        /// </summary>
        private static long DataOffset(object dynamicDisk)
        {
            var offset = Property(dynamicDisk, "DataOffset");
            // Returns zero when the property is absent or not a long, which leaves extent offsets
            // as recorded.
            return offset is long ? (long)offset : 0;
        }

        private static object Field(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            var field = target.GetType().GetField(name, Instance);
            return field == null ? null : field.GetValue(target);
        }

        private static object Property(object target, string name)
        {
            var property = target == null ? null : target.GetType().GetProperty(name, Instance);
            return property == null ? null : property.GetValue(target, null);
        }

        private static IEnumerable<object> Values(object dictionary)
        {
            var values = dictionary == null ? null : dictionary.GetType().GetProperty("Values");
            var enumerable = values == null ? null : values.GetValue(dictionary, null) as IEnumerable;
            return enumerable == null ? Enumerable.Empty<object>() : enumerable.Cast<object>();
        }
    }
}
