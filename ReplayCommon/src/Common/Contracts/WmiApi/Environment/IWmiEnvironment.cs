using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// What WMI tells about a machine: its system, disks, memory, processors, registry and products.
    /// </summary>
    public interface IWmiEnvironment
    {
        OSVersionInfoWmi GetOSInfo();

        /// <summary>The logical disk of a drive ("C:"), or null when there is none.</summary>
        LogicalDiskInfo GetLogicalDiskInfo(string drive);

        IEnumerable<VolumeInfo> GetVolumeInfos();

        string GetBiosSerialNumber();

        /// <summary>The physical memory in bytes.</summary>
        ulong GetAmountOfRam();

        uint GetAmountOfProcessorCores();

        IEnumerable<NetFrameworkInfo> GetInstalledNetFrameworks();

        /// <summary>The value of an environment variable of the machine (e.g. TEMP).</summary>
        string GetValue(string variableName);

        /// <summary>A string value below HKEY_LOCAL_MACHINE, or null.</summary>
        string GetStringRegistryValue(string keyPath, string valueName);

        ProductInfo GetProductInfoFromMsi(string productCode);

        ProductInfo GetProductInfoFromRegistry(string productId);

        IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool includeVersions);

        /// <summary>Whether the machine has a logical disk of that drive ("D:").</summary>
        bool IsDiskExists(string drive);

        /// <summary>The PowerShell engine versions installed (registry PowerShellEngine keys); empty when there is none.</summary>
        IEnumerable<global::System.Version> GetInstalledPowerShellVersions();

        /// <summary>Whether the optional Windows feature of that name is enabled (Win32_OptionalFeature InstallState 1).</summary>
        bool IsOptionalFeatureEnabled(string featureName);
    }
}
