/*
 * Finds the file system of the drive a local path lies on, and judges from its name whether files
 * above MaxFatFileSize may be written there. GetFileSystemName is the only method that touches the
 * disk, and the other methods build on it. A path it cannot resolve yields an empty name, which
 * the others read as no large-file support or Unknown.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// <see cref="IDiskInformation"/> from the drive of a path. FAT, FAT32 and FAT12/16 (and an unknown
    /// file system) take no file of 4 GB or more.
    /// </summary>
    public class DiskInformation : IDiskInformation
    {
        /// <summary>The largest file FAT32 can hold: 4 GB less one byte.</summary>
        public const ulong MaxFatFileSize = 4UL * 1024 * 1024 * 1024 - 1;

        public bool IsPathSupportsLargeFiles(string path)
        {
            return IsFileSystemSupportsLargeFiles(GetFileSystemName(path));
        }

        public bool IsFileSizeSuitableForPath(ulong size, string path, string userName, string password)
        {
            // Sizes up to 4,294,967,295 bytes fit any file system, so the drive is not queried;
            // 4,294,967,296 goes on to the name check and is refused on FAT32.
            if (size <= MaxFatFileSize)
            {
                return true;
            }

            return IsFileSystemSupportsLargeFiles(GetFileSystemName(path));
        }

        public bool IsFileSystemSupportsLargeFiles(string fileSystemName)
        {
            if (string.IsNullOrEmpty(fileSystemName))
            {
                return false;
            }

            // Any name beginning with FAT is refused except exFAT: "FAT32" gives false, "exFAT"
            // and "NTFS" give true, ignoring case.
            return !fileSystemName.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(fileSystemName, "exFAT", StringComparison.OrdinalIgnoreCase);
        }

        public string GetFileSystemName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                // GetFullPath first resolves a relative path against the current directory. A UNC
                // path such as \\server\share\x has the root \\server\share and gets an empty
                // name, so files over the FAT limit are refused there.
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return string.Empty;
                }

                var drive = new DriveInfo(root);
                // A drive that is not ready has no readable format and counts as unknown.
                return drive.IsReady ? drive.DriveFormat : string.Empty;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
                return string.Empty;
            }
        }

        public FileSystemType GetFileSystemType(string path)
        {
            var name = GetFileSystemName(path);
            // Unknown means no name could be read; a name that was read but is not listed below
            // gives Unrecognized.
            if (string.IsNullOrEmpty(name))
            {
                return FileSystemType.Unknown;
            }

            // Upper-casing makes the match ignore case: "exFAT" becomes "EXFAT" and maps to ExFat.
            switch (name.ToUpperInvariant())
            {
                case "NTFS":
                    return FileSystemType.Ntfs;
                case "REFS":
                    return FileSystemType.ReFS;
                case "FAT":
                case "FAT16":
                case "FAT12":
                    return FileSystemType.Fat;
                case "FAT32":
                case "VFAT":
                    return FileSystemType.Fat32;
                case "EXFAT":
                    return FileSystemType.ExFat;
                case "CSVFS":
                    return FileSystemType.Csvfs;
                case "EXT2":
                    return FileSystemType.Ext2;
                case "EXT3":
                    return FileSystemType.Ext3;
                case "EXT4":
                    return FileSystemType.Ext4;
                case "XFS":
                    return FileSystemType.Xfs;
                case "BTRFS":
                    return FileSystemType.Btrfs;
                default:
                    return FileSystemType.Unrecognized;
            }
        }
    }
}
