using System;
using DiscUtils;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    /// <summary>
    /// Reads the serial number a file system keeps in its boot sector (the low 32 bits of the NTFS serial, the FAT
    /// volume id, the first bytes of the ext uuid).
    /// </summary>
    public static class VolumeSerialNumberDetector
    {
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
                    return sector.UInt32(0x48);
                case FileSystemType.Fat32:
                    return sector.UInt32(0x43);
                case FileSystemType.Fat:
                    return sector.UInt32(0x27);
                case FileSystemType.ExFat:
                    return sector.UInt32(0x64);
                case FileSystemType.Ext2:
                case FileSystemType.Ext3:
                case FileSystemType.Ext4:
                    return sector.UInt32BigEndian(FileSystemTypeDetector.ExtSuperblockOffset + 0x68);
                default:
                    return 0;
            }
        }
    }
}
