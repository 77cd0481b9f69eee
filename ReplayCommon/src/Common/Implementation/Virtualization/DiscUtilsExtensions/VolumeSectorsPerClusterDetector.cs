/*
 * Reads the first bytes of a volume and, by file system type, reads the field that holds the
 * cluster size, then converts it to 512-byte sectors. A null volume, an unlisted type, or an I/O,
 * not-supported or argument error while reading gives 0.
 */
using System;
using DiscUtils;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// Reads the cluster (block) size of a file system from its boot sector, in 512-byte sectors; 0 when unknown.
    /// </summary>
    public static class VolumeSectorsPerClusterDetector
    {
        private const uint SectorSize = 512;

        public static uint Detect(LogicalVolumeInfo volume, FileSystemType fileSystemType)
        {
            if (volume == null)
            {
                return 0;
            }

            try
            {
                return Detect(VolumeBootSector.Read(volume), fileSystemType);
            }
            catch (Exception e) when (e is System.IO.IOException || e is NotSupportedException || e is ArgumentException)
            {
                return 0;
            }
        }

        internal static uint Detect(VolumeBootSector sector, FileSystemType fileSystemType)
        {
            switch (fileSystemType)
            {
                case FileSystemType.Ntfs:
                case FileSystemType.Fat:
                case FileSystemType.Fat32:
                    // Bytes per sector at 0x0B scale the sectors per cluster at 0x0D to 512-byte sectors.
                    return sector[0x0D] * Math.Max(1u, sector.UInt16(0x0B) / SectorSize);
                case FileSystemType.ExFat:
                    // The exFAT boot sector stores bytes per sector and sectors per cluster as
                    // powers of two; shifts of 9 and 3 give 512 * 8 / 512 = 8.
                    return (1u << sector[0x6D]) * (1u << sector[0x6C]) / SectorSize;
                case FileSystemType.Ext2:
                case FileSystemType.Ext3:
                case FileSystemType.Ext4:
                    // The ext block size is 1024 shifted by the superblock's log value; a value of
                    // 2 gives 4096 / 512 = 8.
                    return (1024u << (int)sector.UInt32(FileSystemTypeDetector.ExtSuperblockOffset + 0x18)) / SectorSize;
                case FileSystemType.Xfs:
                    // The XFS superblock stores its block size big-endian; 4096 gives 8.
                    return sector.UInt32BigEndian(4) / SectorSize;
                default:
                    return 0;
            }
        }
    }
}
