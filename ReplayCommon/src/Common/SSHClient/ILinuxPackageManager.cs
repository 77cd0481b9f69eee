using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The package manager of a remote Linux machine.
    /// </summary>
    public interface ILinuxPackageManager
    {
        bool CheckIfPackageInstalled(string packageName);

        bool CheckIfPackageAvailable(string packageName);

        /// <summary>
        /// Installs a package from the repositories. waitingCallback runs while the package
        /// manager is busy with another process, installingCallback when the install starts.
        /// </summary>
        OperatingSystemCommandResult InstallPackage(string packageName, Action waitingCallback = null, Action installingCallback = null);

        /// <summary>
        /// Installs package files already on the remote machine (a path or a shell pattern).
        /// </summary>
        OperatingSystemCommandResult InstallLocalPackage(string packagePath, Action waitingCallback = null, Action installingCallback = null);

        OperatingSystemCommandResult RemovePackage(string packageName, Action waitingCallback = null, Action removingCallback = null);

        /// <summary>
        /// Refreshes the metadata of the repository named (of all repositories when null).
        /// </summary>
        OperatingSystemCommandResult RefreshCaches(string repositoryName = null);

        /// <summary>
        /// The installed packages among those named, with their versions.
        /// </summary>
        IEnumerable<ProductInfo> GetProductInfoList(IEnumerable<string> packageNames);
    }
}
