/*
 * Records where newly installed appliance content lives. It reads the physical appliance's
 * provisioning configuration, adds a volume entry for the target disk and writes the whole
 * configuration back. Each entry joins the storage volume found by system disk number with a mount
 * point, taken either from the drive letter of that disk's first partition or from the requested
 * access path. The storage providers are resolved from their factories once, in the constructor,
 * and reused by every call. The provisioning configuration is read anew on each call.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Physical
{
    /// <summary>
    /// <see cref="IApplianceProvisioningVolumeConfigurationManager"/> implementation for physical appliance
    /// </summary>
    public class PhysicalApplianceProvisioningVolumeConfigurationManager : IApplianceProvisioningVolumeConfigurationManager
    {
        private readonly IStorageObjectsProvider _storageObjectsProvider;
        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;
        private readonly IPhysicalApplianceProvisioningConfigurationService _provisioningConfigurationService;


        /// <summary>
        /// Creates a new instance of <see cref="PhysicalApplianceProvisioningVolumeConfigurationManager"/>
        /// </summary>
        /// <param name="storageObjectsProviderFactory"><see cref="IStorageObjectsProviderFactory"/> instance</param>
        /// <param name="msftStorageObjectsProviderFactory"><see cref="IMsftStorageObjectsProviderFactory"/> instance</param>
        /// <param name="provisioningConfigurationService"><see cref="IPhysicalApplianceProvisioningConfigurationService"/> instance</param>
        public PhysicalApplianceProvisioningVolumeConfigurationManager(IStorageObjectsProviderFactory storageObjectsProviderFactory, IMsftStorageObjectsProviderFactory msftStorageObjectsProviderFactory, IPhysicalApplianceProvisioningConfigurationService provisioningConfigurationService)
        {
            _storageObjectsProvider = storageObjectsProviderFactory.GetStorageObjectsProvider();
            _msftStorageObjectsProvider = msftStorageObjectsProviderFactory.GetMsftStorageObjectsProvider();
            _provisioningConfigurationService = provisioningConfigurationService;
        }


        /// <summary>
        /// Updates the provisioning configuration according to the specified request.
        /// </summary>
        /// <param name="contentRequest">The content provisioning request.</param>
        /// <param name="diskName">Name of the vDisk file.</param>
        public void UpdateProvisioningConfiguration(InstallContentRequestBase contentRequest, string diskName)
        {
            // This is a read-modify-write: the whole configuration is loaded, one list gains an
            // entry, and the whole object is written back.
            var provisioningConfiguration = _provisioningConfigurationService.ReadProvisioningConfiguration();

            // The volume is built before its type is checked. A missing disk therefore throws
            // ContentActionException even for Cache content, and nothing is written in that case.
            var provisioningVolume = CreateProvisioningVolumeConfiguration(contentRequest);
            
            switch (contentRequest.ContentParameters.ApplianceVolumeType)
            {
                case Common.Contracts.Appliance.ApplianceVolumeTypes.RasrData:
                    provisioningConfiguration.RasrVolumes.Add(provisioningVolume);
                    break;

                case Common.Contracts.Appliance.ApplianceVolumeTypes.ClientRepository:
                    provisioningConfiguration.RepositoryVolumes.Add(provisioningVolume);
                    break;

                case Common.Contracts.Appliance.ApplianceVolumeTypes.VirtualReserved:
                    provisioningConfiguration.VirtualReservedVolumes.Add(provisioningVolume);
                    break;

                case Common.Contracts.Appliance.ApplianceVolumeTypes.BackupData:
                    provisioningConfiguration.BackupVolumes.Add(provisioningVolume);
                    break;

                // Cache volumes, like any type without a case, leave the lists unchanged, yet the
                // configuration is still written back below.
                case Common.Contracts.Appliance.ApplianceVolumeTypes.Cache:
                    // do not add the volume
                    break;
            }

            _provisioningConfigurationService.UpdateProvisioningConfiguration(provisioningConfiguration);
        }
        
        /// <summary>
        /// Finds a storage volume by its disk system number
        /// </summary>
        /// <param name="diskNumber">The number of the system disk where the requested volume resides</param>
        /// <returns><see cref="IStorageVolume"/> instance</returns>
        /// <exception cref="ContentActionException">If the disk was not found by its system number</exception>
        public IStorageVolume FindStorageVolumeByDiskNumber(uint diskNumber)
        {
            // The search covers volumes across all controllers. SingleOrDefault throws
            // InvalidOperationException, rather than ContentActionException, when two volumes
            // report the same disk number.
            var storageVolume = _storageObjectsProvider.GetControllers().SelectMany(c => c.GetStorageVolumes()).SingleOrDefault(v => v.DiskSystemNumber == diskNumber);
            if (storageVolume == null)
            {
                // The message is formatted with the localized resource culture and carries the
                // requested disk number.
                var message = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.DiskWithNumberNotFoundError, diskNumber);
                throw new ContentActionException(message);
            }
            return storageVolume;
        }

        /// <summary>
        /// Enumerates the volume mount points for the current provisioning configuration.
        /// </summary>
        /// <returns>Enumeration of mount points.</returns>
        public IEnumerable<string> EnumerateVolumeMountPointsForCurrentProvisioningConfiguration()
        {
            var provisioningConfiguration = _provisioningConfigurationService.ReadProvisioningConfiguration();
            // Mount points of every volume kind are returned through AllVolumes. The projection
            // runs lazily when the caller enumerates it.
            return provisioningConfiguration.AllVolumes.Select(v => v.MountPoint);
        }

        private PhysicalApplianceProvisioningVolume CreateProvisioningVolumeConfiguration(InstallContentRequestBase contentRequest)
        {
            // The storage volume is looked up first, so an unknown disk number fails before the
            // drive-letter query runs.
            var storageVolume = this.FindStorageVolumeByDiskNumber(contentRequest.DiskNumber);
            string mountPoint;
            if (contentRequest.AssignDriveLetter)
            {
                // The drive letter comes from the first partition of the MSFT disk with the same
                // number and is formatted with the invariant culture. For example, drive letter E
                // gives the mount point E:\.
                var msftDisk = _msftStorageObjectsProvider.GetDiskByNumber(contentRequest.DiskNumber);
                var msftPartition = msftDisk.GetFirstPartition();
                mountPoint = string.Format(CultureInfo.InvariantCulture, "{0}:\\", msftPartition.DriveLetter);
            }
            else
            {
                // The access path is used as given, without checking that it exists or is
                // non-empty.
                mountPoint = contentRequest.AccessPath;
            }
            return new PhysicalApplianceProvisioningVolume
                {
                    MountPoint = mountPoint,
                    StorageVolumeId = storageVolume.Id,
                    StorageVolumeName = storageVolume.Name,
                    DeviceId = storageVolume.DeviceId,
                    ControllerId = storageVolume.StoragePool.Enclosure.Controller.Id
                };
        }
    }
}
