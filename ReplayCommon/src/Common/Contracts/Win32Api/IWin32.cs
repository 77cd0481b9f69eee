using System;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The calls into the operating system that the Core makes for volumes, files, settings files and memory.
    /// </summary>
    public interface IWin32
    {
        DiskFreeInfo GetDiskFreeSpaceInfo(string path);

        /// <summary>
        /// The mount point of the volume that holds the path.
        /// </summary>
        string GetVolumePathName(string path);

        /// <summary>
        /// The device of the volume mounted at the root folder.
        /// </summary>
        string GetVolumeDeviceNameForPartition(string driveRootFolder);

        ulong GetDirectorySize(string path, SearchOption searchOption);

        /// <summary>
        /// Calls <paramref name="callback"/> with each file under <paramref name="path"/> whose name matches
        /// one of the patterns, and the folder it is in, until it returns false; waits for
        /// <paramref name="proceed"/> before each folder, and counts what it visits in <paramref name="statistics"/>.
        /// </summary>
        void FindFilesByMultiplePatterns(string path, bool includeSubdirectories, StringCollection patterns, Func<Win32FindData, string, bool> callback,
            CancellationToken cancellationToken, WaitHandle proceed, FindFileStatistics statistics);

        INativeIOWriter CreateFileForWrite(string path, bool writeThrough);

        bool WritePrivateProfileString(string section, string key, string value, string fileName);

        /// <summary>
        /// Writes the data as hexadecimal digits followed by their checksum (the sum of the bytes).
        /// </summary>
        bool WritePrivateProfileStruct(string section, string key, byte[] data, string fileName);

        /// <summary>
        /// The memory installed in the machine; throws <see cref="Win32ApiFailedException"/> where the system can't tell it.
        /// </summary>
        ulong GetPhysicallyInstalledSystemMemory();

        /// <summary>
        /// The memory the operating system can use.
        /// </summary>
        ulong GetTotalPhysicalMemory();
    }
}
