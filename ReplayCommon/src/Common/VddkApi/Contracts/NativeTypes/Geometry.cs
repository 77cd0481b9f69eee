using System.Runtime.InteropServices;

namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Cylinders, heads and sectors of a virtual disk (VixDiskLibGeometry).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Geometry
    {
        public uint Cylinders;

        public uint Heads;

        public uint Sectors;
    }
}
