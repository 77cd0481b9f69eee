using System;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// The virtual disk library on connection and disk objects, which close their native handles when disposed.
    /// </summary>
    public interface IVddkApi : IDisposable
    {
        /// <summary>
        /// Connects to a server (or to local disks when the server name is empty).
        /// </summary>
        IVddkConnection Connect(ConnectParameters connectParameters);

        /// <summary>
        /// Connects to a server for the given snapshot, trying the given transport modes ("san:hotadd:nbd").
        /// </summary>
        IVddkConnection ConnectEx(ConnectParameters connectParameters, bool readOnly, string snapshotRef, string transportModes);

        /// <summary>
        /// Opens a virtual disk through a connection.
        /// </summary>
        IVddkDiskHandle Open(IVddkConnection connection, string path, OpenFlags openFlags, CancellationToken cancellationToken);

        void Read(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer);

        void Write(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer);

        DiskInfo GetDiskInfo(IVddkDiskHandle diskHandle);

        /// <summary>
        /// The transport mode the disk was opened with ("file", "san", "hotadd", "nbd", "nbdssl").
        /// </summary>
        string GetTransportMode(IVddkDiskHandle diskHandle);

        /// <summary>
        /// Locks the virtual machine against migration while its disks are accessed; false if it could not.
        /// </summary>
        bool TryPrepareForAccess(ConnectParameters connectParameters, string machineName);

        void EndAccess(ConnectParameters connectParameters, string machineName);

        /// <summary>
        /// Cleans up what earlier connections left on the server (mounts, hot-added disks).
        /// </summary>
        VixError Cleanup(ConnectParameters connectParameters);

        /// <summary>
        /// Shuts the library down; the next connection initializes it again.
        /// </summary>
        void Exit();
    }
}
