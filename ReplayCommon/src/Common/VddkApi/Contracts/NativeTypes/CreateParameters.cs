/*
 * Managed copy of the native create-parameters structure. Sequential layout ties the fields to the
 * native order, so they must not be reordered, added or removed.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Parameters of creating a virtual disk (VixDiskLibCreateParams).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CreateParameters
    {
        public DiskType DiskType;

        public AdapterType AdapterType;

        public ushort HardwareVersion;

        public ulong CapacityInSectors;

        public uint LogicalSectorSize;

        public uint PhysicalSectorSize;
    }
}
