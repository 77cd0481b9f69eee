// Stand-in for the post-processing library of exported Windows machines, which edits the registry hives of the exported
// system offline (through Windows' offline registry library, offreg.dll), installs the hypervisor's IDE/SCSI drivers
// shipped with the agent, and writes the agent driver's snapshot metadata and change log files on the exported volume.
// None of that can be had here: each step is refused (NotSupportedException), so a post-processing that reaches it
// fails saying why (the volume mount the steps need is refused before them on this machine anyway).
namespace Replay.Common.Implementation.Virtualization
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Win32Api;

    public class P2VPostprocessor : IP2VPostprocessor
    {
        public void CleanupDisksInRegistry(string mountPoint, string windowsPath)
        {
            throw Refuse("clean the disks out of the registry of", mountPoint);
        }

        public void InstallVirtualIdeDriver(string mountPoint, string windowsPath)
        {
            throw Refuse("install the virtual IDE driver into", mountPoint);
        }

        public void InstallVirtualScsiDriver(string mountPoint, string windowsPath, OperatingSystemFamily operatingSystemFamily, bool is64BitOperatingSystem, StorageBusType busType)
        {
            throw Refuse("install the virtual SCSI driver into", mountPoint);
        }

        public void SetSanPolicyOnlineAll(string mountPoint, string windowsPath)
        {
            throw Refuse("set the SAN policy of", mountPoint);
        }

        public void SetHaltOnBlueScreen(string mountPoint, string windowsPath)
        {
            throw Refuse("set the crash behaviour of", mountPoint);
        }

        public void UpdateMetadataFile(string mountPoint, Guid driverVolumeId, FileSystemType fileSystem, uint epochNumber, uint lastEpochNumber)
        {
            throw Refuse("write the agent's snapshot metadata file on", mountPoint);
        }

        public void CreateLogFileForPostProcessingChangesInOfflineVolume(Guid driverVolumeId, string mountPoint, FileSystemType fileSystem)
        {
            throw Refuse("create the agent's change log file on", mountPoint);
        }

        public IEnumerable<ClusterExtent> GetLogFileAllocatedClustersInOfflineVolume(Guid driverVolumeId, string mountPoint, FileSystemType fileSystem)
        {
            throw Refuse("read the clusters of the agent's change log file on", mountPoint);
        }

        private static NotSupportedException Refuse(string what, string mountPoint)
        {
            return new NotSupportedException("Cannot " + what + " the exported system at '" + mountPoint + "': the offline post-processing of Windows is not available on this Core.");
        }
    }
}
