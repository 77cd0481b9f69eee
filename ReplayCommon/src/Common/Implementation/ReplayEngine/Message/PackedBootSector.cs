using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// A boot sector in the NTFS layout (512 bytes), given to the driver for volumes whose file
    /// system it does not know, so that it learns the volume's geometry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PackedBootSector
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Jump;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Oem;

        public ushort BytesPerSector;

        public byte SectorsPerCluster;

        public ushort ReservedSectors;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] Reserved1;

        public byte MediaDescriptor;

        public ushort Reserved2;

        public ushort SectorsPerTrack;

        public ushort Heads;

        public uint HiddenSectors;

        public ulong Reserved3;

        public ulong SectorCount;

        public ulong MftCluster;

        public ulong MftMirrorCluster;

        public int ClustersPerFileRecord;

        public int ClustersPerIndexBlock;

        public ulong VolumeSerialNumber;

        public uint Checksum;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 426)]
        public byte[] BootCode;

        public ushort Signature;
    }
}
