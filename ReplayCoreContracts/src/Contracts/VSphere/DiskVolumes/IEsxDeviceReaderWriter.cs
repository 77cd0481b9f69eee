using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.VSphere.DiskVolumes
{
    /// <summary>
    /// Reads and writes sectors of a device (a virtual disk or a volume on it) of an ESXi virtual machine.
    /// </summary>
    public interface IEsxDeviceReaderWriter : IDisposable
    {
        /// <summary>
        /// Reads <paramref name="sectorsToRead"/> sectors from <paramref name="sectorOffset"/> into the buffer.
        /// </summary>
        void Read(ulong sectorOffset, ulong sectorsToRead, IBuffer<byte> buffer);

        /// <summary>
        /// Writes <paramref name="sectorLength"/> sectors from the buffer at <paramref name="sectorOffset"/>.
        /// </summary>
        void Write(ulong sectorOffset, ulong sectorLength, IBuffer<byte> buffer);
    }
}
