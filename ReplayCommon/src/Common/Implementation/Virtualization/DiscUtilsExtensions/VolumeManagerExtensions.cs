using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DiscUtils;
using DiscUtils.Streams;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// The sectors of a disk that hold its partitioning (MBR or GPT and its backup, extended boot records, the LDM
    /// database) rather than volumes: the first mebibyte of each stretch between and around the partitions, and the
    /// last mebibyte of the disk.
    /// </summary>
    public static class VolumeManagerExtensions
    {
        private const long MetadataAreaBytes = 1024 * 1024;

        public static IEnumerable<StreamExtent> GetMetadataSectors(this VolumeManager manager)
        {
            var disk = GetDisks(manager).FirstOrDefault();
            if (disk == null)
            {
                return Enumerable.Empty<StreamExtent>();
            }

            var sectorSize = disk.SectorSize > 0 ? disk.SectorSize : 512;
            var capacity = disk.Capacity;
            var partitions = manager.GetPhysicalVolumes()
                .Where(v => v.VolumeType != PhysicalVolumeType.EntireDisk)
                .Select(v => new { Start = v.PhysicalStartSector * sectorSize, End = v.PhysicalStartSector * sectorSize + v.Length })
                .OrderBy(v => v.Start)
                .ToList();

            var result = new List<StreamExtent>();
            long position = 0;
            foreach (var partition in partitions)
            {
                if (partition.Start > position)
                {
                    result.Add(new StreamExtent(position, Math.Min(partition.Start - position, MetadataAreaBytes)));
                }

                position = Math.Max(position, partition.End);
            }

            if (capacity > position)
            {
                var tailStart = Math.Max(position, capacity - MetadataAreaBytes);
                if (tailStart > position)
                {
                    result.Add(new StreamExtent(position, Math.Min(tailStart - position, MetadataAreaBytes)));
                }

                result.Add(new StreamExtent(tailStart, capacity - tailStart));
            }

            return StreamExtent.Union(result).ToList();
        }

        /// <summary>
        /// The disks the manager was made for, which the disk library keeps private.
        /// </summary>
        private static IEnumerable<VirtualDisk> GetDisks(VolumeManager manager)
        {
            foreach (var field in typeof(VolumeManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var value = field.GetValue(manager);
                var disks = value as IEnumerable;
                if (disks != null && !(value is string))
                {
                    var found = disks.OfType<VirtualDisk>().ToList();
                    if (found.Count > 0)
                    {
                        return found;
                    }
                }
            }

            return Enumerable.Empty<VirtualDisk>();
        }
    }
}
