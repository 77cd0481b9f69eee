namespace Replay.Core.Implementation.Utilities.Storage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Finds mount points among the ready drives of this machine (each drive's root is its mount point).
    /// </summary>
    public class MountPointSelectorService : IMountPointSelectorService
    {
        public IEnumerable<Volume> GetVolumesWithMountPoints()
        {
            // Drives that aren't ready are skipped, since reading their sizes would throw. Used
            // capacity is total minus free, e.g. 500 GB total and 120 GB free gives 380 GB.
            return DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .Select(drive => new Volume
                {
                    DisplayName = drive.Name,
                    MountPoints = new List<string> { drive.RootDirectory.FullName },
                    FormattedCapacity = (ulong)drive.TotalSize,
                    UsedCapacity = (ulong)(drive.TotalSize - drive.TotalFreeSpace)
                })
                .ToList();
        }

        public string GetMountPointForPath(string path, IEnumerable<Volume> volumesWithMountPoints)
        {
            // A null or empty path gives null, the same as a path under no mount point.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // A null list means the drives of this machine, read now.
            var volumes = volumesWithMountPoints ?? GetVolumesWithMountPoints();
            // The longest match wins, so a path under a folder mount D:\Data\ resolves to that
            // mount rather than to D:\.
            return volumes
                .Where(volume => volume.MountPoints != null)
                .SelectMany(volume => volume.MountPoints)
                .Where(mountPoint => !string.IsNullOrEmpty(mountPoint) && IsUnder(path, mountPoint))
                .OrderByDescending(mountPoint => mountPoint.Length)
                .FirstOrDefault();
        }

        private static bool IsUnder(string path, string mountPoint)
        {
            // The added separator keeps C:\Data\x from counting as under mount point C:\Dat. A
            // path equal to the mount point, with or without a trailing slash, also counts.
            var root = mountPoint.EndsWith("\\", StringComparison.Ordinal) || mountPoint.EndsWith("/", StringComparison.Ordinal)
                ? mountPoint
                : mountPoint + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path.TrimEnd('\\', '/'), mountPoint.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
