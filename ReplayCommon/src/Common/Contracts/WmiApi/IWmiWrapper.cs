using System.Collections.Generic;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// A WMI connection to one machine (local or remote): its environment, services, shares, processes and folders.
    /// </summary>
    public interface IWmiWrapper : IWmiEnvironment, IWmiServices
    {
        string HostName { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>What WMI tells about the machine (this connection seen as <see cref="IWmiEnvironment"/>).</summary>
        IWmiEnvironment Environment { get; }

        /// <summary>Connects to the machine; throws when it can't be reached or the credentials are refused.</summary>
        bool ValidateConnect();

        IEnumerable<ManagementBaseObject> ExecuteQuery(string query);

        /// <summary>Whether the query gives any object; when <paramref name="suppressErrors"/> a failing query gives false.</summary>
        bool IsAnyObject(string query, bool suppressErrors);

        IEnumerable<ShareFolder> EnumShares();

        /// <summary>Shares the folder <paramref name="path"/>; <paramref name="allowedGroup"/> names the group given access (null: the default access).</summary>
        void CreateShare(string path, string shareName, string description = null, string allowedGroup = null);

        void DeleteShare(string shareName);

        /// <summary>Starts a process that creates the folder <paramref name="folderName"/> in <paramref name="parentPath"/>; returns its process id.</summary>
        uint CreateFolder(string parentPath, string folderName);

        void RemoveFolder(string parentPath, string folderName, bool recursive, bool waitForExit);

        /// <summary>Copies a local file to a remote path through the admin share; returns the bytes copied.</summary>
        ulong CopyFile(string localFile, string remotePath);

        /// <summary>Copies a local file into a folder below the remote TEMP folder; returns its remote local path.</summary>
        string CopyFileToTempLocation(string localFile, string folderName, string hostName, string userName, string password);

        /// <summary>Starts a process; returns its id.</summary>
        uint CreateProcess(string commandLine, string currentDirectory);

        /// <summary>Starts a process and waits for it to exit; returns its exit code.</summary>
        int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string currentDirectory = null);

        /// <summary>Starts a process and waits for it to exit, keeping the given secrets (passwords in the command line) out of every log; returns its exit code.</summary>
        int CreateProcessAndWaitForExit(string commandLine, string[] secretsToHide, CancellationToken cancellationToken, string currentDirectory = null);

        /// <summary>Waits until the process of that id no longer runs.</summary>
        void WaitProcess(uint processId, CancellationToken cancellationToken);

        /// <summary>The process of that id, or null when it no longer runs.</summary>
        ProcessInfo GetProcessInfo(uint processId);

        /// <summary>The first process of that image name, or null.</summary>
        ProcessInfo GetProcessInfo(string processName);

        void Shutdown(ShutdownOption option);
    }
}
