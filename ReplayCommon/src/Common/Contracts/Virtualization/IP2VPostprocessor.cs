using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Makes the Windows of an exported machine start as a virtual machine: it changes the exported system volume,
    /// mounted at <c>mountPoint</c>, offline (its registry hives under <c>windowsPath</c>, the agent's files).
    /// </summary>
    public interface IP2VPostprocessor
    {
        /// <summary>Removes the physical machine's disks from the system's registry.</summary>
        void CleanupDisksInRegistry(string mountPoint, string windowsPath);

        /// <summary>Installs and enables the IDE controller driver the hypervisor emulates.</summary>
        void InstallVirtualIdeDriver(string mountPoint, string windowsPath);

        /// <summary>Installs and enables the SCSI controller driver of the bus the machine's disks are on.</summary>
        void InstallVirtualScsiDriver(string mountPoint, string windowsPath, OperatingSystemFamily operatingSystemFamily, bool is64BitOperatingSystem, StorageBusType busType);

        /// <summary>Brings every disk online at start (SAN policy "online all").</summary>
        void SetSanPolicyOnlineAll(string mountPoint, string windowsPath);

        /// <summary>Makes the system halt on a blue screen instead of restarting.</summary>
        void SetHaltOnBlueScreen(string mountPoint, string windowsPath);

        /// <summary>Writes the volume's snapshot metadata file (driver volume, epoch of the image and of the latest image), so the agent in the machine goes on from it.</summary>
        void UpdateMetadataFile(string mountPoint, Guid driverVolumeId, FileSystemType fileSystem, uint epochNumber, uint lastEpochNumber);

        /// <summary>Creates the log file the agent's driver keeps its changes to the offline volume in.</summary>
        void CreateLogFileForPostProcessingChangesInOfflineVolume(Guid driverVolumeId, string mountPoint, FileSystemType fileSystem);

        /// <summary>The clusters of the volume that log file takes.</summary>
        IEnumerable<ClusterExtent> GetLogFileAllocatedClustersInOfflineVolume(Guid driverVolumeId, string mountPoint, FileSystemType fileSystem);
    }
}
