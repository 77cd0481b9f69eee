/*
 * Names a volume's file system by reading its leading bytes once and testing signatures in a fixed
 * order, where the first match wins. IO, NotSupported and Argument errors give Unrecognized.
 * GetFileSystemInfo instead asks the disk library which file system it could open the volume with.
 */
using System;
using System.Linq;
using DiscUtils;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// Tells the file system of a volume from the signatures in its first sectors.
    /// </summary>
    public static class FileSystemTypeDetector
    {
        /// <summary>
        /// The ext superblock starts 1 KiB into the volume; VolumeSerialNumberDetector also reads
        /// the ext uuid relative to this offset.
        /// </summary>
        internal const int ExtSuperblockOffset = 1024;

        public static FileSystemType Detect(LogicalVolumeInfo volume)
        {
            if (volume == null)
            {
                return FileSystemType.Unrecognized;
            }

            try
            {
                return Detect(VolumeBootSector.Read(volume));
            }
            catch (Exception e) when (e is System.IO.IOException || e is NotSupportedException || e is ArgumentException)
            {
                return FileSystemType.Unrecognized;
            }
        }

        /// <summary>
        /// The file system of the volume as the disk library knows it, to open the volume with; null if the library
        /// knows none.
        /// </summary>
        public static FileSystemInfo GetFileSystemInfo(LogicalVolumeInfo volume)
        {
            return volume == null ? null : FileSystemManager.DetectFileSystems(volume).FirstOrDefault();
        }

        internal static FileSystemType Detect(VolumeBootSector sector)
        {
            if (sector.HasAscii(3, "NTFS    "))
            {
                return FileSystemType.Ntfs;
            }

            if (sector.HasAscii(3, "ReFS"))
            {
                return FileSystemType.ReFS;
            }

            if (sector.HasAscii(3, "EXFAT   "))
            {
                return FileSystemType.ExFat;
            }

            // The FAT32 label at 0x52 is tested before the FAT label at 0x36, so FAT32 wins if
            // both were present.
            if (sector.HasAscii(0x52, "FAT32   "))
            {
                return FileSystemType.Fat32;
            }

            if (sector.HasAscii(0x36, "FAT"))
            {
                return FileSystemType.Fat;
            }

            if (sector.HasAscii(0, "XFSB"))
            {
                return FileSystemType.Xfs;
            }

            // 0xEF53 is the ext magic. Any of the extents, 64-bit or flex_bg incompatible features
            // means Ext4; for example, incompat 0x2C2 masked by 0x2C0 is nonzero. Otherwise the
            // journal bit among the compatible features means Ext3, and without it the volume is
            // Ext2.
            if (sector.UInt16(ExtSuperblockOffset + 0x38) == 0xEF53)
            {
                const uint IncompatExtents = 0x40;
                const uint Incompat64Bit = 0x80;
                const uint IncompatFlexBg = 0x200;
                const uint CompatHasJournal = 0x4;
                var incompat = sector.UInt32(ExtSuperblockOffset + 0x60);
                if ((incompat & (IncompatExtents | Incompat64Bit | IncompatFlexBg)) != 0)
                {
                    return FileSystemType.Ext4;
                }

                return (sector.UInt32(ExtSuperblockOffset + 0x5C) & CompatHasJournal) != 0 ? FileSystemType.Ext3 : FileSystemType.Ext2;
            }

            // The Btrfs magic lies 0x40 bytes into its superblock, which starts at 64 KiB.
            if (sector.HasAscii(0x10040, "_BHRfS_M"))
            {
                return FileSystemType.Btrfs;
            }

            // Swap signatures occupy the last ten bytes of the first 4 KiB page.
            if (sector.HasAscii(4086, "SWAPSPACE2") || sector.HasAscii(4086, "SWAP-SPACE"))
            {
                return FileSystemType.Swap;
            }

            return FileSystemType.Unrecognized;
        }
    }
}
