/*
 * Managed form of the native disk information structure returned by GetDiskInfo. Sequential layout
 * ties the field order to the native struct, and the two string fields are marshalled from ANSI C
 * string pointers.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Information of an open virtual disk (VixDiskLibInfo).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DiskInfo
    {
        public Geometry BiosGeometry;

        public Geometry PhysicalGeometry;

        public ulong CapacityInSectors;

        public AdapterType AdapterType;

        public int NumberOfLinks;

        [MarshalAs(UnmanagedType.LPStr)]
        public string ParentFileNameHint;

        [MarshalAs(UnmanagedType.LPStr)]
        public string Uuid;

        public uint LogicalSectorSize;

        public uint PhysicalSectorSize;
    }
}
