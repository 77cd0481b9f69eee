using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// A virtual disk opened through the virtual disk library: its base disk and the disk of a snapshot.
    /// </summary>
    public interface IVmdkVirtualDisk : IDisposable
    {
        /// <summary>
        /// Bytes per sector of the disk.
        /// </summary>
        ulong SectorSize { get; }

        /// <summary>
        /// Capacity of the disk in sectors.
        /// </summary>
        ulong CapacityInSectors { get; }

        /// <summary>
        /// The transport mode the library opened the target disk with ("file", "san", "hotadd", "nbd", "nbdssl").
        /// </summary>
        string TransportMode { get; }

        /// <summary>
        /// Opens the given disk, so that the reads and writes that follow go to an open handle.
        /// </summary>
        void BeginBatch(VirtualDiskTarget target);

        void Read(VirtualDiskTarget target, ulong sectorOffset, ulong sectorCount, ulong sectorSize, IBuffer<byte> buffer);

        void Write(VirtualDiskTarget target, ulong sectorOffset, ulong sectorCount, ulong sectorSize, IBuffer<byte> buffer);
    }
}
