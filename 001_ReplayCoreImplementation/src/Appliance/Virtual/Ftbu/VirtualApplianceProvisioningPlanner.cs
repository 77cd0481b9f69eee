/*
 * Builds the list of virtual disks to create for a virtual appliance's first-time setup, all in
 * one storage location of its hypervisor. Space is handed out in a fixed order: the Windows Backup
 * disk first, then the repository, then the virtual standby disk, each taking from what the
 * earlier steps left. The sizes come from static rules of the physical appliance planner. A disk
 * that does not fit is left out of the plan. Only the Windows Backup step can throw instead, and
 * only when the parameters enable exceptions.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Implementation.Appliance.Ftbu;
using Replay.Core.Implementation.Appliance.Physical.Ftbu;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.Virtual.Ftbu
{
    /// <summary>
    /// Plans the virtual disks of a virtual appliance's first-time setup (Windows Backup, repository, virtual standby) in
    /// one storage location of its hypervisor: the one the parameters name, or the appliance's default location.
    /// </summary>
    public class VirtualApplianceProvisioningPlanner : IProvisioningPlanner
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVirtualApplianceInstanceProvider _virtualApplianceInstanceProvider;
        private readonly IHypervisorAccountInformationProvider _hypervisorAccountInformationProvider;
        private readonly IApplianceVirtualDiskService _applianceVirtualDiskService;
        private readonly ILicenseSpaceProvider _licenseSpaceProvider;
        private readonly IMsftStorageMetadataService _msftStorageMetadataService;

        public VirtualApplianceProvisioningPlanner(
            IVirtualApplianceInstanceProvider virtualApplianceInstanceProvider,
            IHypervisorAccountInformationProvider hypervisorAccountInformationProvider,
            IApplianceVirtualDiskService applianceVirtualDiskService,
            ILicenseSpaceProvider licenseSpaceProvider,
            IMsftStorageMetadataService msftStorageMetadataService)
        {
            _virtualApplianceInstanceProvider = virtualApplianceInstanceProvider;
            _hypervisorAccountInformationProvider = hypervisorAccountInformationProvider;
            _applianceVirtualDiskService = applianceVirtualDiskService;
            _licenseSpaceProvider = licenseSpaceProvider;
            _msftStorageMetadataService = msftStorageMetadataService;
        }

        public ProvisioningPlanInternal GenerateProvisioningPlan(ProvisioningPlanParametersBase provisioningPlanParameters)
        {
            // Null, or parameters of any other type, are rejected with ArgumentException.
            var parameters = provisioningPlanParameters as VirtualApplianceProvisioningPlanParameters;
            if (parameters == null) throw new ArgumentException(ApplianceLocalization.InvalidProvisioningPlanRequest);

            var virtualAppliance = _virtualApplianceInstanceProvider.GetInstance();
            var result = new ProvisioningPlanInternal { ApplianceDiskSizeLimitInBytes = virtualAppliance.ApplianceDiskSizeLimitInBytes };

            var storageLocation = GetTargetStorageLocation(virtualAppliance, parameters.TargetStorageLocationId);
            var availableSpace = virtualAppliance.GetFreeSpace(storageLocation);
            Logger.Debug("Available space in storage location {0} is {1} bytes", storageLocation, availableSpace);

            ulong takenSpace;
            if (parameters.CreateWinBackupVirtualDisk)
            {
                takenSpace = TryAddWinBackupVirtualDiskToProvisioningPlan(storageLocation, availableSpace, parameters.EnableExceptions, result);
                // The remainder is clamped at 0 so the unsigned subtraction can never wrap around
                // below zero.
                availableSpace = (availableSpace > takenSpace) ? availableSpace - takenSpace : 0;
            }

            // Recorded after the Windows Backup disk is taken out and before the repository: with
            // 1000 GB free and a 200 GB Windows Backup disk, this is 800 GB.
            result.MaxAvailableForRepositoryAndVirtualStandby = availableSpace;
            if (parameters.RepositoryRequest != null)
            {
                // The desired standby size is passed into the repository sizing too, and whatever
                // the repository takes is no longer offered to the standby disk.
                takenSpace = TryAddRepositoryVirtualDiskToProvisioningPlan(storageLocation, availableSpace, parameters.VirtualStandbyDesiredDiskSize, result);
                availableSpace = (availableSpace > takenSpace) ? availableSpace - takenSpace : 0;
            }

            // A desired size of 0 means no standby disk is wanted, so its step is skipped
            // entirely.
            if (parameters.VirtualStandbyDesiredDiskSize != 0)
            {
                TryAddVirtualStandbyVirtualDiskToProvisioningPlan(storageLocation, availableSpace, parameters.VirtualStandbyDesiredDiskSize, result);
            }

            return result;
        }

        private VirtualApplianceStorageLocationBase GetTargetStorageLocation(IVirtualAppliance virtualAppliance, Guid storageLocationId)
        {
            // Guid.Empty selects the appliance's default location; any other id must be among the
            // hypervisor's available locations.
            var storageLocation = storageLocationId == Guid.Empty
                                      ? virtualAppliance.InitializeDefaultStorageLocation()
                                      : _hypervisorAccountInformationProvider.GetAvailableStorageLocations().FirstOrDefault(sl => sl.Id == storageLocationId);
            if (storageLocation == null)
            {
                // Reached for an unknown id and when no default location is obtained; the id,
                // which may be empty, appears in the message.
                throw new InvalidOperationException(SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.InvalidStorageLocation, storageLocationId));
            }

            return storageLocation;
        }

        private ulong TryAddWinBackupVirtualDiskToProvisioningPlan(VirtualApplianceStorageLocationBase storageLocation, ulong availableSpace, bool enableExceptions, ProvisioningPlanInternal result)
        {
            // SingleOrDefault throws if more than one Windows Backup volume is found, so only zero
            // or one is tolerated.
            var winBackupVolume = _applianceVirtualDiskService.GetProvisioningVolumes(ApplianceVolumeTypes.WindowsBackup).SingleOrDefault();
            if (winBackupVolume != null)
            {
                Logger.Warn("Windows Backup volume already exists on this appliance. Mount Point: {0}", winBackupVolume.MountPoint);
                if (enableExceptions)
                {
                    throw new InvalidOperationException(ApplianceLocalization.WinBackupVolumeAlreadyExist);
                }
                return 0;
            }

            // The fallback passed here yields 0, and a planned size of 0 is then handled like a
            // lack of space below.
            var plannedSize = PhysicalApplianceProvisioningPlanner.GetWindowsBackupPartitionSize(_msftStorageMetadataService, () => 0);
            if (plannedSize == 0 || availableSpace < plannedSize)
            {
                Logger.Warn("Not enough space for Windows Backup volume. Available space in storage location: {0}. Required space: {1}", availableSpace, plannedSize);
                if (enableExceptions)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.NotEnoughSpaceForWindowsBackupVolume,
                        Common.Containers.Implementation.Buffers.ByteCount.Format(plannedSize),
                        Common.Containers.Implementation.Buffers.ByteCount.Format(availableSpace)));
                }
                return 0;
            }

            // The disk is keyed "WINBCK" in the plan; the repository and standby disks use "REPO"
            // and "VM".
            result.VirtualDisksToBeCreated.Add("WINBCK", new VirtualApplianceVirtualDiskCreationParameters { StorageLocationId = storageLocation.Id, DiskSize = plannedSize });
            return plannedSize;
        }

        private ulong TryAddRepositoryVirtualDiskToProvisioningPlan(VirtualApplianceStorageLocationBase storageLocation, ulong availableSpace, ulong virtualStandbyDesiredDiskSize, ProvisioningPlanInternal result)
        {
            // Not license limited: GetUnusedLicensedSpace() returns UInt64.MaxValue.
            var plannedSize = PhysicalApplianceProvisioningPlanner.GetRepositoryPlannedSize(availableSpace, virtualStandbyDesiredDiskSize, _licenseSpaceProvider.GetUnusedLicensedSpace());
            if (plannedSize == 0)
            {
                Logger.Warn("Creating Repository volume has been skipped, because the storage location does not have enough free space.");
                return 0;
            }

            // Only the repository disk gets an explicit name: the appliance's default name for a
            // local repository volume.
            result.VirtualDisksToBeCreated.Add("REPO", new VirtualApplianceVirtualDiskCreationParameters
            {
                StorageLocationId = storageLocation.Id,
                DiskSize = plannedSize,
                DiskName = _applianceVirtualDiskService.GenerateDefaultDiskName(ApplianceVolumeTypes.LocalRepository)
            });
            return plannedSize;
        }

        private static void TryAddVirtualStandbyVirtualDiskToProvisioningPlan(VirtualApplianceStorageLocationBase storageLocation, ulong availableSpace, ulong virtualStandbyDesiredDiskSize, ProvisioningPlanInternal result)
        {
            var plannedSize = PhysicalApplianceProvisioningPlanner.GetVirtualStandbyPlannedSize(availableSpace, virtualStandbyDesiredDiskSize);
            // A standby disk below the physical planner's threshold is dropped with a warning,
            // never an error, so the rest of the plan stands.
            if (plannedSize < PhysicalApplianceProvisioningPlanner.VirtualStandbyVolumeSizeThreshold)
            {
                Logger.Warn("Creating Virtual Standby volume has been skipped, because its size is too small.");
                return;
            }

            result.VirtualDisksToBeCreated.Add("VM", new VirtualApplianceVirtualDiskCreationParameters { StorageLocationId = storageLocation.Id, DiskSize = plannedSize });
        }
    }
}
