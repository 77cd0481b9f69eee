/*
 * Acts both as the WMI factory and as the wrapper it returns, so every Create overload hands back
 * this same instance and a test can read which host and account were asked for. Answers come from
 * settable properties and case-insensitive dictionaries, and Environment is this object too.
 * Queries the validators are not expected to make throw NotSupportedException, failing any test
 * that reaches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// A machine as the tests describe it, answering the WMI questions the validators ask; every other call fails the test.
    /// </summary>
    internal sealed class FakeWmiWrapper : IWmiWrapper, IWmiWrapperFactory
    {
        /// <summary>
        /// When set, ValidateConnect throws this instead of returning true.
        /// </summary>
        public Exception ConnectError { get; set; }

        /// <summary>
        /// Keys ignore case, so a lookup with a differently cased service name still finds the
        /// entry.
        /// </summary>
        public Dictionary<string, ServiceInfo> Services { get; } = new Dictionary<string, ServiceInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Also case-insensitive, keyed by whatever drive string the caller passes.
        /// </summary>
        public Dictionary<string, LogicalDiskInfo> Disks { get; } = new Dictionary<string, LogicalDiskInfo>(StringComparer.OrdinalIgnoreCase);

        public OSVersionInfoWmi OSInfo { get; set; }

        /// <summary>
        /// Returned as it is by GetAmountOfRam; the RAM tests set it to 16 × 1024³.
        /// </summary>
        public ulong Ram { get; set; }

        /// <summary>
        /// Returned by GetAmountOfProcessorCores; the CPU tests set it to 8 or 64.
        /// </summary>
        public uint Cores { get; set; }

        public string HostName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Environment questions are answered by this same object.
        /// </summary>
        public IWmiEnvironment Environment => this;

        public IWmiWrapper Create() => this;

        /// <summary>
        /// Passes false for validateConnect, which the four-argument overload ignores anyway.
        /// </summary>
        public IWmiWrapper Create(string hostName, string userName, string password) => Create(hostName, userName, password, false);

        public IWmiWrapper Create(string hostName, string userName, string password, bool validateConnect)
        {
            // Each Create with a host overwrites the previous host and credentials, so only the
            // latest set is kept, and no connection is attempted.
            HostName = hostName;
            UserName = userName;
            Password = password;
            return this;
        }

        /// <summary>
        /// The scope path and authentication level are dropped.
        /// </summary>
        public IWmiWrapper Create(string hostName, string userName, string password, string scopePath, AuthenticationLevel authenticationLevel) => Create(hostName, userName, password);

        public bool ValidateConnect()
        {
            if (ConnectError != null)
            {
                throw ConnectError;
            }

            return true;
        }

        public ServiceInfo GetServiceInfo(string serviceName)
        {
            ServiceInfo service;
            // A name missing from Services yields null, which IsServiceExist turns into false.
            return Services.TryGetValue(serviceName, out service) ? service : null;
        }

        public bool IsServiceExist(string serviceName) => GetServiceInfo(serviceName) != null;

        public LogicalDiskInfo GetLogicalDiskInfo(string drive)
        {
            LogicalDiskInfo disk;
            // An unknown drive yields null rather than an error.
            return Disks.TryGetValue(drive, out disk) ? disk : null;
        }

        public bool IsDiskExists(string drive) => GetLogicalDiskInfo(drive) != null;

        /// <summary>
        /// Returns null unless a test has set OSInfo.
        /// </summary>
        public OSVersionInfoWmi GetOSInfo() => OSInfo;

        /// <summary>
        /// This and the following members throw, so any unexpected WMI use fails the test at once.
        /// </summary>
        public IEnumerable<ManagementBaseObject> ExecuteQuery(string query) => throw new NotSupportedException();
        public bool IsAnyObject(string query, bool suppressErrors) => throw new NotSupportedException();
        public IEnumerable<ShareFolder> EnumShares() => throw new NotSupportedException();
        public void CreateShare(string path, string shareName, string description = null, string allowedGroup = null) => throw new NotSupportedException();
        public void DeleteShare(string shareName) => throw new NotSupportedException();
        public uint CreateFolder(string parentPath, string folderName) => throw new NotSupportedException();
        public void RemoveFolder(string parentPath, string folderName, bool recursive, bool waitForExit) => throw new NotSupportedException();
        public ulong CopyFile(string localFile, string remotePath) => throw new NotSupportedException();
        public string CopyFileToTempLocation(string localFile, string folderName, string hostName, string userName, string password) => throw new NotSupportedException();
        public uint CreateProcess(string commandLine, string currentDirectory) => throw new NotSupportedException();
        public int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string currentDirectory = null) => throw new NotSupportedException();
        public int CreateProcessAndWaitForExit(string commandLine, string[] secretsToHide, CancellationToken cancellationToken, string currentDirectory = null) => throw new NotSupportedException();
        public void WaitProcess(uint processId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public ProcessInfo GetProcessInfo(uint processId) => throw new NotSupportedException();
        public ProcessInfo GetProcessInfo(string processName) => throw new NotSupportedException();
        public void Shutdown(ShutdownOption option) => throw new NotSupportedException();
        public IEnumerable<VolumeInfo> GetVolumeInfos() => throw new NotSupportedException();
        public string GetBiosSerialNumber() => throw new NotSupportedException();
        /// <summary>
        /// Of the system queries, only memory and processor cores are answered.
        /// </summary>
        public ulong GetAmountOfRam() => Ram;
        public uint GetAmountOfProcessorCores() => Cores;
        public IEnumerable<NetFrameworkInfo> GetInstalledNetFrameworks() => throw new NotSupportedException();
        public string GetValue(string variableName) => throw new NotSupportedException();
        public string GetStringRegistryValue(string keyPath, string valueName) => throw new NotSupportedException();
        public ProductInfo GetProductInfoFromMsi(string productCode) => throw new NotSupportedException();
        public ProductInfo GetProductInfoFromRegistry(string productId) => throw new NotSupportedException();
        public IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool includeVersions) => throw new NotSupportedException();
        /// <summary>
        /// Returns no versions instead of throwing, so a PowerShell version check sees an empty
        /// list.
        /// </summary>
        public IEnumerable<Version> GetInstalledPowerShellVersions() => Enumerable.Empty<Version>();
        public bool IsOptionalFeatureEnabled(string featureName) => throw new NotSupportedException();
        public void StartService(string serviceName, bool waitForState) => throw new NotSupportedException();
        public void StopService(string serviceName, bool waitForState) => throw new NotSupportedException();
        public void CreateService(string serviceName, string displayName, string pathName, bool interactWithDesktop) => throw new NotSupportedException();
        public void DeleteService(string serviceName, bool stopBeforeDelete) => throw new NotSupportedException();
    }
}
