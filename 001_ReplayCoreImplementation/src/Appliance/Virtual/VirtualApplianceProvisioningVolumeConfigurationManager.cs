/*
 * Records a newly installed virtual disk in the appliance's stored provisioning configuration. The
 * configuration is read first, and a volume entry is built from the disk's mount point and name.
 * The entry is added to the list that matches the requested volume type. A unique identifier is
 * then recorded for the disk's volume, and the changed configuration is written back. Mount points
 * of every configured volume can also be listed from a fresh read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Storage;
using Replay.Common.Constants.Storage;
using Replay.Common.Implementation.Storage;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public class VirtualApplianceProvisioningVolumeConfigurationManager : IApplianceProvisioningVolumeConfigurationManager
    {
        private readonly IVirtualApplianceProvisioningConfigurationService _virtualApplianceProvisioningConfigurationService;

        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;

		public VirtualApplianceProvisioningVolumeConfigurationManager(IMsftStorageObjectsProviderFactory storageObjectsProviderFactory, IVirtualApplianceProvisioningConfigurationService virtualApplianceProvisioningConfigurationService)
        {
            _virtualApplianceProvisioningConfigurationService = virtualApplianceProvisioningConfigurationService;
            // The provider is fetched once here and shared by both private helpers, which query
            // disks and partitions through it.
            _msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
        }

        public void UpdateProvisioningConfiguration(InstallContentRequestBase contentRequest, string diskName)
        {
            // The configuration is changed in memory and only persisted at the end, so the RASR
            // exception leaves the stored configuration untouched.
            var provisioningConfiguration = _virtualApplianceProvisioningConfigurationService.ReadProvisioningConfiguration();
            // This runs before the type switch, so the disk lookup for a drive letter also happens
            // for a RASR request that is then rejected.
            var provisioningVolume = CreateProvisioningVolumeConfiguration(contentRequest, diskName);

            switch (contentRequest.ContentParameters.ApplianceVolumeType)
            {
                case ApplianceVolumeTypes.RasrVolume:
                    throw new ArgumentException("RASR volume is not available on the Virtual Appliance");

                case ApplianceVolumeTypes.ProtectedServerVolume:
                    provisioningConfiguration.RepositoryVolumes.Add(provisioningVolume);
                    break;

                case ApplianceVolumeTypes.VirtualReservedVolume:
                    provisioningConfiguration.VirtualReservedVolumes.Add(provisioningVolume);
                    break;

                case ApplianceVolumeTypes.BackupVolume:
                    provisioningConfiguration.BackupVolumes.Add(provisioningVolume);
                    break;

                // No list receives the entry for this type, or for any type not matched above, yet
                // the identifier is still assigned and the configuration is still saved.
                case ApplianceVolumeTypes.BackupAndRasrVolume:
                    break;
            }

            // Runs before the save, so the identifier lookup and assignment happen even though the
            // configuration write may follow later.
            AssignProvisionsingVolumeIdentifier(contentRequest, diskName);
            _virtualApplianceProvisioningConfigurationService.UpdateProvisioningConfiguration(provisioningConfiguration);
        }

        public IStorageVolume FindStorageVolumeByDiskNumber(uint diskNumber)
        {
            throw new InvalidOperationException("The operation is not supported on the Virtual Appliance");
        }

        public IEnumerable<string> EnumerateVolumeMountPointsForCurrentProvisioningConfiguration()
        {
            var provisioningConfiguration = _virtualApplianceProvisioningConfigurationService.ReadProvisioningConfiguration();
            // Select is lazy, but the configuration was already read when this method was called,
            // so later enumeration reflects that snapshot.
            return provisioningConfiguration.AllVolumes.Select(v => v.MountPoint);
        }

        private VirtualApplianceProvisioningVolume CreateProvisioningVolumeConfiguration(InstallContentRequestBase contentRequest, string diskName)
        {
            string accessPath;

            if (contentRequest.AssignDriveLetter)
            {
                var disk = _msftStorageObjectsProvider.GetDiskByNumber(contentRequest.DiskNumber);
    		    var candidatePartition = disk.GetFirstPartition();
                // For example, a drive letter E becomes the mount point "E:\", taken from the
                // partition that GetFirstPartition returns.
                accessPath = string.Format(CultureInfo.InvariantCulture, "{0}:\\", candidatePartition.DriveLetter);
            }
            else
            {
                accessPath = contentRequest.AccessPath;
            }

            var provisioningVolume = new VirtualApplianceProvisioningVolume { MountPoint = accessPath, VirtualDiskName = diskName};
            return provisioningVolume;
        }

        private void AssignProvisionsingVolumeIdentifier(InstallContentRequestBase contentRequest, string diskName)
        {
            var storageVolumes = _msftStorageObjectsProvider.GetAllPartitions();

            // The Microsoft reserved partition is excluded, so exactly one other partition must
            // remain on the disk; Single throws if there are none or several.
            var storageVolume = storageVolumes.Single(
                x => x.Disk.DiskNumber == contentRequest.DiskNumber
                     && new Guid(x.GptType) != GptPartitionType.PartitionMsftReserved);

            var volumeId = storageVolume.GetVolume().GetVolumeSummary().VolumeId;

            var provisioningVolumeUniqueIdentifier = _virtualApplianceProvisioningConfigurationService.GetProvisioningVolumeUniqueIdentifier(volumeId);

            // Assign the Identifier to Virual Volume if this was not already assigned
            if (String.IsNullOrEmpty(provisioningVolumeUniqueIdentifier))
            {
                // The identifier is keyed by disk name and volume id; a volume that already has a
                // non-empty identifier keeps it.
                _virtualApplianceProvisioningConfigurationService.SetProvisioningVolumeUniqueIdentifier(diskName, volumeId);
            }
        }
    }
}
