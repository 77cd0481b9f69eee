/*
 * Thin contract over the native disk library that works on raw IntPtr handles, which callers hold
 * and must release themselves through Close and Disconnect. InitEx takes the library directory, a
 * configuration file and three logging callbacks, and Exit shuts the library down. A connection
 * handle from Connect or ConnectEx is passed to Open, Create, DiskExists and Delete. The disk
 * handle that Open returns is then passed to Read, Write, GetDiskInfo, GetTransportMode and the
 * metadata calls.
 */
using System;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// The functions of the native virtual disk library, on raw handles.
    /// </summary>
    public interface IVddkApiNative
    {
        void InitEx(VddkGenericLoggingCallback infoLogCallback, VddkGenericLoggingCallback warnLogCallback, VddkGenericLoggingCallback panicLogCallback, string libDir, string configFilePath);

        void Exit();

        IntPtr Connect(ConnectParameters connectParameters);

        IntPtr ConnectEx(ConnectParameters connectParameters, bool readOnly, string snapshotRef, string transportModes);

        void Disconnect(IntPtr connectionHandle);

        VixError Cleanup(ConnectParameters connectParameters, bool shouldLog);

        /// <summary>
        /// Create, CloneFromLocalToRemote and CreateChild report progress through a callback that
        /// receives the state object passed next to it and an int, and returns a bool.
        /// </summary>
        void Create(IntPtr connectionHandle, string path, CreateParameters createParameters, Func<object, int, bool> progressCallback, object progressCallbackState);

        void CloneFromLocalToRemote(IntPtr destinationConnection, string destinationDiskPath, IntPtr localConnection, string localDiskFileName, CreateParameters createParameters, Func<object, int, bool> progressCallback, object progressCallbackState);

        void CreateChild(IntPtr diskHandle, string childPath, DiskType diskType, Func<object, int, bool> progressCallback, object progressCallbackState);

        void Attach(IntPtr parentDiskHandle, IntPtr childDiskHandle);

        /// <summary>
        /// Only Open gives the flag a default (false); Close, Read and Write make every caller pass
        /// it.
        /// </summary>
        IntPtr Open(IntPtr connectionHandle, string path, OpenFlags openFlags, CancellationToken cancellationToken, bool handleProcessCorruptedStateExceptions = false);

        void Close(IntPtr diskHandle, bool handleProcessCorruptedStateExceptions);

        bool DiskExists(IntPtr connectionHandle, string path);

        void Delete(IntPtr connectionHandle, string path);

        string[] GetMetadataKeys(IntPtr diskHandle);

        string ReadMetadata(IntPtr diskHandle, string key);

        void WriteMetadata(IntPtr diskHandle, string key, string value);

        void Read(IntPtr diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer, bool handleProcessCorruptedStateExceptions);

        void Write(IntPtr diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer, bool handleProcessCorruptedStateExceptions);

        DiskInfo GetDiskInfo(IntPtr diskHandle);

        bool TryPrepareForAccess(ConnectParameters connectParameters, string machineName);

        void EndAccess(ConnectParameters connectParameters, string machineName);

        string GetTransportMode(IntPtr diskHandle);
    }
}
