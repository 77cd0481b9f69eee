using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// A Linux machine reached over SSH.
    /// </summary>
    public interface IRemoteLinuxMachine : IDisposable
    {
        LinuxDistribution OperatingSystem { get; }

        LinuxPackageManagerType PackageManagerType { get; }

        ILinuxPackageManager PackageManager { get; }

        ILinuxServiceManager ServiceManager { get; }

        /// <summary>Runs a command with the elevation strategy of the machine.</summary>
        OperatingSystemCommandResult ExecuteCommand(string command);

        /// <summary>Runs a command with the elevation strategy given.</summary>
        OperatingSystemCommandResult ExecuteCommand(string command, ElevationRequestStrategy elevation);

        /// <summary>Runs a command with the elevation strategy given, stopping it after the timeout.</summary>
        OperatingSystemCommandResult ExecuteCommand(string command, TimeSpan? timeout, ElevationRequestStrategy elevation);

        bool FileExists(string path);

        void DeleteFile(string path);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        void CreateDirectoryWithParents(string path);

        void DeleteDirectory(string path);

        /// <summary>Opens (creating it if needed) a remote file over SFTP.</summary>
        Stream CreateOrOpenFileForReadWrite(string path);

        /// <summary>Sets "export name=value" in a shell file, replacing an earlier line of the name.</summary>
        void SetExportVariableInFile(string filePath, string name, string value, bool quoteValue);

        bool CheckIfUserHasSudoPrivileges();

        bool CheckIfKernelHeadersAvailableForCurrentKernel();

        Version GetCentosBasedDistributiveVersion();

        ulong GetAmountOfRam();

        int GetAmountOfProcessorCores();

        /// <summary>The mounted file systems of the machine: mount point (Name), type, free bytes, writability.</summary>
        IEnumerable<VolumeInfo> GetAllVolumes();

        /// <summary>Free bytes of the file system that holds the path.</summary>
        ulong GetAvailableFreeSpaceOn(string path);

        /// <summary>Gives back a machine taken with RemoteLinuxMachine.GetCached.</summary>
        void ReleaseCached();
    }
}
