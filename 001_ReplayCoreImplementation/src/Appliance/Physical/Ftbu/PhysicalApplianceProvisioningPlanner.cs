/*
 * Plans which virtual disks to create on the internal enclosure of a physical appliance, without
 * creating any of them. GenerateProvisioningPlan first picks the RAID type that offers the most
 * unallocated space. It then tries, in a fixed order, the Windows Backup, RASR, repository and
 * Virtual Standby disks. Each step sizes its disk from the space the earlier steps left and adds
 * creation parameters to the plan under the key "WINBCK", "BMR", "REPO" or "VM". Existing backup
 * and recovery volumes are read lazily from the provisioning configuration, at most once per
 * planner instance.
 */
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Physical;
using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata;
using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata.XmlContracts;
using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Appliance.Physical;
using Replay.Common.Implementation.Appliance.Physical.StorageObjects;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Implementation.Appliance.Ftbu;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


namespace Replay.Core.Implementation.Appliance.Physical.Ftbu
{
    public class PhysicalApplianceProvisioningPlanner : IProvisioningPlanner
    {
        /// <summary>
        /// Limit, as a percentage of the space left for repository and Virtual Standby, on the
        /// Virtual Standby share when the license puts no limit on repository size.
        /// </summary>
        public const int MaxPercentOfFreeSpaceAllocatedForVirtualStandby = 30;

        /// <summary>
        /// 1 GiB (2^30 bytes): Virtual Standby disks smaller than this are skipped, and the Windows
        /// Backup size calculation also uses it as its gigabyte unit.
        /// </summary>
        public const ulong VirtualStandbyVolumeSizeThreshold = 1073741824UL;

        private readonly IPhysicalApplianceModelMetadataService _applianceModelMetadataService;
        private readonly IStorageObjectsProvider _storageObjectsProvider;
        private readonly IPhysicalApplianceMetadataService _physicalApplianceMetadataService;
        private readonly IRaidVirtualDiskService _raidVirtualDiskService;
        private readonly ILicenseSpaceProvider _licenseSpaceProvider;
        private readonly IRasrContentHelper _rasrContentHelper;
        private readonly IMsftStorageMetadataService _msftStorageMetadataService;
        private readonly IApplianceVirtualDiskService _applianceVirtualDiskService;
        private readonly IPhysicalApplianceProvisioningConfigurationService _provisioningConfigurationService;
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;
        /// <summary>
        /// Holds the deferred read of existing provisioning volumes; it is replaced only by
        /// RefreshProvisioningVolumesConfiguration, so the configuration is read at most once per
        /// Lazy instance.
        /// </summary>
        private Lazy<ProvisioningVolumesConfiguration> _provisioningVolumesConfiguration;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public PhysicalApplianceProvisioningPlanner(IApplianceVirtualDiskService applianceVirtualDiskService,
                                                    IPhysicalApplianceModelMetadataService applianceModelMetadataService,
                                                    IStorageObjectsProviderFactory storageObjectsProviderFactory,
                                                    IPhysicalApplianceMetadataService physicalApplianceMetadataService,
                                                    IRaidVirtualDiskService raidVirtualDiskService,
                                                    ILicenseSpaceProvider licenseSpaceProvider,
                                                    IRasrContentHelper rasrContentHelper,
                                                    IMsftStorageMetadataService msftStorageMetadataService,
                                                    IPhysicalApplianceProvisioningConfigurationService provisioningConfigurationService,
                                                    ICoreFeaturesProvider coreFeaturesProvider)
        {
            _applianceVirtualDiskService = applianceVirtualDiskService;
            _applianceModelMetadataService = applianceModelMetadataService;
            _physicalApplianceMetadataService = physicalApplianceMetadataService;
            _raidVirtualDiskService = raidVirtualDiskService;
            _licenseSpaceProvider = licenseSpaceProvider;
            _rasrContentHelper = rasrContentHelper;
            _msftStorageMetadataService = msftStorageMetadataService;
            // The storage objects provider is taken from the factory once, and every plan this
            // instance generates reuses it.
            _storageObjectsProvider = storageObjectsProviderFactory.GetStorageObjectsProvider();
            _provisioningConfigurationService = provisioningConfigurationService;
            _coreFeaturesProvider = coreFeaturesProvider;

            // Must run before any plan is generated, because GetWindowsBackupVolume and
            // GetRasrVolume dereference the Lazy this call creates.
            RefreshProvisioningVolumesConfiguration();
        }

        public ProvisioningPlanInternal GenerateProvisioningPlan(ProvisioningPlanParametersBase provisioningPlanParameters)
        {
            ProvisioningPlanInternal result = new ProvisioningPlanInternal();
            // Any other parameter type, or null, gives an ArgumentException; only the physical
            // parameters carry the RASR flag used below.
            PhysicalApplianceProvisioningPlanParameters parameters = provisioningPlanParameters as PhysicalApplianceProvisioningPlanParameters;
            if (parameters == null) throw new ArgumentException(ApplianceLocalization.InvalidProvisioningPlanRequest);

            // Single throws unless there is exactly one internal controller, and the next line
            // throws unless that controller has exactly one enclosure.
            IController internalController = _storageObjectsProvider.GetControllers().Single(c => c.IsInternal);
            IEnclosure internalEnclosure = internalController.GetEnclosures().Single();

            var raidTypesToConfigure = GetTargetRaidTypes(internalEnclosure);
            // Each candidate RAID type is scored by the unallocated space it would give, and the
            // largest wins; for example, RAID5 offering 10 TB beats RAID6 offering 8 TB. On a tie
            // the stable ordering keeps the first candidate. First throws when GetTargetRaidTypes
            // returns no candidates.
            var highestPossibleRaidType = raidTypesToConfigure.Select(rt => new { AvailableSpace = _raidVirtualDiskService.GetAvailableUnallocatedSpace(internalEnclosure, rt), RaidType = rt }).OrderByDescending(i => i.AvailableSpace).First();

            Logger.Debug("Maximal available space on enclosure {0} is {1} bytes with {2} configuration", internalEnclosure.EnclosureName, highestPossibleRaidType.AvailableSpace, highestPossibleRaidType.RaidType);
            var totalAvailableSpace = highestPossibleRaidType.AvailableSpace;

            ulong takenSpace;
            if (parameters.CreateWinBackupVirtualDisk)
            {
                takenSpace = TryAddWinBackupVirtualDiskToProvisioningPlan(internalEnclosure, totalAvailableSpace, highestPossibleRaidType.RaidType, parameters.EnableExceptions, result);
                // The remaining space is floored at zero so the unsigned subtraction cannot wrap;
                // for example, 100 bytes available with 120 taken leaves 0.
                totalAvailableSpace = (totalAvailableSpace > takenSpace) ? totalAvailableSpace - takenSpace : 0;
            }

            if (parameters.CreateRasrVirtualDisk)
            {
                takenSpace = TryAddRasrVirtualDiskToProvisioningPlan(internalEnclosure, totalAvailableSpace, highestPossibleRaidType.RaidType, result);
                totalAvailableSpace = (totalAvailableSpace > takenSpace) ? totalAvailableSpace - takenSpace : 0;
            }

            // Recorded after the system disks are reserved but before the repository, so it
            // reports the space the repository and Virtual Standby share.
            result.MaxAvailableForRepositoryAndVirtualStandby = totalAvailableSpace;
            if (parameters.RepositoryRequest != null)
            {
                // The desired Virtual Standby size is passed in so that, on an unlimited license,
                // the repository can leave part of the space for it.
                takenSpace = TryAddRepositoryVirtualDiskToProvisioningPlan(internalEnclosure, totalAvailableSpace, highestPossibleRaidType.RaidType, parameters.VirtualStandbyDesiredDiskSize, result);
                totalAvailableSpace = (totalAvailableSpace > takenSpace) ? totalAvailableSpace - takenSpace : 0;
            }

            // Virtual Standby is tried whenever a size is desired, even without a repository
            // request, and it gets whatever the repository left.
            if (parameters.VirtualStandbyDesiredDiskSize != 0)
            {
                TryAddVirtualStandbyVirtualDiskToProvisioningPlan(internalEnclosure, totalAvailableSpace, highestPossibleRaidType.RaidType, parameters.VirtualStandbyDesiredDiskSize, result);
            }

            return result;
        }

        /// <summary>
        /// Returns the bytes reserved for the Windows Backup disk, or 0 when the disk is skipped.
        /// The model check reads ApplianceModelConfiguration, and on G9X the disk is never planned.
        /// </summary>
        private ulong TryAddWinBackupVirtualDiskToProvisioningPlan(IEnclosure enclosure, ulong availableSpace, RaidType targetRaid, bool enableExceptions, ProvisioningPlanInternal result)
        {
            if (ApplianceModelConfiguration.ModelType != ModelType.G9X)
            {
                PhysicalApplianceProvisioningVolume winBackupVolume = GetWindowsBackupVolume();
                if (winBackupVolume == null)
                {
                    DiskGroup winBackupVolumeMetadata = _applianceModelMetadataService.GetDiskGroup(enclosure.EnclosureName, "WINBCK");
                    // The size follows the current system volumes, falling back to the default
                    // size of the WINBCK disk group.
                    var plannedSize = GetWindowsBackupPartitionSize(winBackupVolumeMetadata);
                    if (availableSpace < plannedSize)
                    {
                        Logger.Warn("Not enough space for Windows Backup volume. Available space on internal enclosure: {0}. Required space: {1}",
                            availableSpace, plannedSize);
                        // With exceptions enabled, a shortfall fails the whole plan with both
                        // sizes formatted into the message; otherwise the disk is skipped and
                        // nothing is reserved.
                        if (enableExceptions)
                        {
                            string exceptionMessage =
                                SafeFormatter.Format(ApplianceLocalization.Culture,
                                    ApplianceLocalization.NotEnoughSpaceForWindowsBackupVolume,
                                    Common.Containers.Implementation.Buffers.ByteCount.Format(plannedSize),
                                    Common.Containers.Implementation.Buffers.ByteCount.Format(availableSpace));
                            throw new InvalidOperationException(exceptionMessage);
                        }
                        plannedSize = 0;
                        return plannedSize;
                    }

                    var parameters = new PhysicalApplianceVirtualDiskCreationParameters
                    {
                        RaidType = targetRaid,
                        // Not need to set specific(target) RaidType, because this disk would be created from unallocated space. 
                        ControllerId = enclosure.Controller.Id,
                        DiskName = winBackupVolumeMetadata.Label,
                        DiskSize = plannedSize,
                        PartitionStyle = winBackupVolumeMetadata.PartitionStyle,
                        MakePartitionActive = false,
                        EnclosureId = enclosure.Id,
                    };

                    result.VirtualDisksToBeCreated.Add("WINBCK", parameters);
                    return plannedSize;
                }
                else
                {
                    // An existing backup volume means nothing is planned or reserved, and the call
                    // throws only when exceptions are enabled.
                    Logger.Warn("Windows Backup volume already exists on this appliance. Name: {0}, Mount Point: {1}", winBackupVolume.StorageVolumeName, winBackupVolume.MountPoint);
                    if (enableExceptions)
                    {
                        throw new InvalidOperationException(ApplianceLocalization.WinBackupVolumeAlreadyExist);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The RASR disk is planned only on non-G9X models that have a recovery partition. Unlike
        /// the Windows Backup disk, a shortfall here never throws, and the method returns 0 bytes
        /// when the disk is skipped.
        /// </summary>
        private ulong TryAddRasrVirtualDiskToProvisioningPlan(IEnclosure enclosure, ulong availableSpace, RaidType targetRaid, ProvisioningPlanInternal result)
        {
            if (_coreFeaturesProvider.ApplianceModel != ApplianceModelType.G9X &&
                IsRecoveryPartitionAvailable())
            {
                PhysicalApplianceProvisioningVolume basicRecoveryVolume = GetRasrVolume();
                if (basicRecoveryVolume == null)
                {
                    DiskGroup basicRecoveryVolumeMetadata = _applianceModelMetadataService.GetDiskGroup(enclosure.EnclosureName, "BMR");
                    // The disk group size is taken as gigabytes; for example, a size of 30 gives
                    // 30 * 1024^3 = 32,212,254,720 bytes.
                    var plannedSize = (ulong)basicRecoveryVolumeMetadata.Size.Value * 1024ul * 1024ul * 1024ul;
                    if (availableSpace < plannedSize)
                    {
                        Logger.Warn("Not enough space for RASR volume. Available space on internal enclosure: {0}. Required space: {1}",
                            availableSpace, plannedSize);
                        plannedSize = 0;
                        return plannedSize;
                    }

                    // Of the four disks this planner can add, only the recovery disk has
                    // MakePartitionActive set.
                    var parameters = new PhysicalApplianceVirtualDiskCreationParameters
                    {
                        RaidType = targetRaid,
                        // Not need to set specific(target) RaidType, because this disk would be created from unallocated space. 
                        ControllerId = enclosure.Controller.Id,
                        DiskName = basicRecoveryVolumeMetadata.Label,
                        DiskSize = plannedSize,
                        PartitionStyle = basicRecoveryVolumeMetadata.PartitionStyle,
                        MakePartitionActive = true,
                        EnclosureId = enclosure.Id,
                    };

                    result.VirtualDisksToBeCreated.Add("BMR", parameters);
                    return plannedSize;
                }
                else
                {
                    // When a RASR volume already exists, only a warning is logged and 0 bytes are
                    // reserved.
                    Logger.Warn("RASR volume already exists on this appliance. Name: {0}, System Mount Point: {1}", basicRecoveryVolume.StorageVolumeName, basicRecoveryVolume.MountPoint);
                }
            }
            return 0;
        }

        /// <summary>
        /// Plans the repository disk from the space left after the system disks, limited by the
        /// unused licensed space, and returns the bytes it reserved.
        /// </summary>
        private ulong TryAddRepositoryVirtualDiskToProvisioningPlan(IEnclosure enclosure, ulong availableSpace, RaidType targetRaid, ulong virtualStandbyDesiredDiskSize, ProvisioningPlanInternal result)
        {
            DiskGroup repoVolumeMetadata = _applianceModelMetadataService.GetDiskGroup(enclosure.EnclosureName, "REPO");

            // Looking for the available licensed space over current size of License Restriction (unused licensed space)
            // Note: If the appliance is not license limited, GetUnusedLicensedSpace() returns UInt64.Maximum value
            ulong unusedLicensedSpace = _licenseSpaceProvider.GetUnusedLicensedSpace();

            // The licensed limit and the Virtual Standby share are both applied inside
            // GetRepositoryPlannedSize.
            ulong plannedSize = GetRepositoryPlannedSize(availableSpace, virtualStandbyDesiredDiskSize, unusedLicensedSpace);

            // A planned size of zero, for example when no space is left or the license has no
            // unused space, skips the repository.
            if (plannedSize == 0 || availableSpace < plannedSize)
            {
                Logger.Warn("Creating Repository volume has been skipped, because internal enclosure does not have enough free space.");
                return 0;
            }

            var parameters = new PhysicalApplianceVirtualDiskCreationParameters
            {
                RaidType = targetRaid,
                // Not need to set specific(target) RaidType, because this disk would be created from unallocated space. 
                ControllerId = enclosure.Controller.Id,
                DiskSize = plannedSize,
                PartitionStyle = repoVolumeMetadata.PartitionStyle,
                MakePartitionActive = false,
                EnclosureId = enclosure.Id,
            };

            // Unlike the other disks, the repository's name comes from the virtual disk service's
            // default naming and not from the disk group label.
            parameters.DiskName = _applianceVirtualDiskService.GenerateDefaultDiskName(ApplianceVolumeTypes.LocalRepository);

            result.VirtualDisksToBeCreated.Add("REPO", parameters);
            return plannedSize;
        }

        /// <summary>
        /// Worked example with an unlimited license and 1000 GB available: a desired Virtual
        /// Standby size of 400 GB is cut to 300 GB (30%), so the repository gets 700 GB. A desired
        /// 0.5 GB falls under 1 GiB, so the repository gets all 1000 GB. With a licensed limit and
        /// 500 GB unused, the repository gets 500 GB; with 2000 GB unused, it gets 1000 GB.
        /// </summary>
        internal static ulong GetRepositoryPlannedSize(ulong availableSpace, ulong virtualStandbyDesiredDiskSize, ulong unusedLicensedSpace)
        {
            ulong plannedUnprotectedSizeVirtualStandby;
            ulong plannedUnprotectedSizeRepository;
            // if License provider returns the size with the High value, it means it is not limited and Repository takes all remaining space except Virtual Standby
            if (unusedLicensedSpace == ulong.MaxValue)
            {
                // 30% of unprotected space calculated for Virtual Standby.
                ulong maxVirtualStandbyFree = availableSpace * MaxPercentOfFreeSpaceAllocatedForVirtualStandby / 100u;
                // The Virtual Standby share is limited to 30% of the available space; a smaller
                // desired size is kept as it is.
                if (virtualStandbyDesiredDiskSize > maxVirtualStandbyFree)
                {
                    Logger.Warn("Desired Virtual Standby disk size is greater than the space reserved for the disk. The Virtual Standby disk size will be reduced to {0} bytes.", maxVirtualStandbyFree);
                    plannedUnprotectedSizeVirtualStandby = maxVirtualStandbyFree;
                }
                else
                {
                    plannedUnprotectedSizeVirtualStandby = virtualStandbyDesiredDiskSize;
                }

                // A Virtual Standby share below 1 GiB is given back to the repository, so no small
                // Virtual Standby share is held back.
                if (plannedUnprotectedSizeVirtualStandby < VirtualStandbyVolumeSizeThreshold) // 1 GB threshold
                {
                    Logger.Warn("Creating Virtual Standby volume will be skipped, because its size is too small. All the space will be used by the Repository disk.");
                    plannedUnprotectedSizeVirtualStandby = 0;
                }

                // This cannot underflow, because the Virtual Standby share is at most 30% of
                // availableSpace.
                plannedUnprotectedSizeRepository = availableSpace - plannedUnprotectedSizeVirtualStandby;
            }
            else
            {
                // With a licensed limit, the Virtual Standby share is not subtracted; Virtual
                // Standby later gets only what the repository leaves.
                plannedUnprotectedSizeRepository = unusedLicensedSpace;
            }

            // The planned size never exceeds the available space, even when the unused licensed
            // space is larger.
            ulong plannedSize = Math.Min(plannedUnprotectedSizeRepository, availableSpace);

            return plannedSize;
        }

        /// <summary>
        /// Adds a Virtual Standby disk sized to the smaller of the remaining space and the desired
        /// size, or skips it when that size is under 1 GiB.
        /// </summary>
        private void TryAddVirtualStandbyVirtualDiskToProvisioningPlan(
                            IEnclosure enclosure,
                            ulong availableSpace,
                            RaidType targetRaid,
                            ulong virtualStandbyDesiredDiskSize,
                            ProvisioningPlanInternal result)
        {
            ulong plannedSize = GetVirtualStandbyPlannedSize(availableSpace, virtualStandbyDesiredDiskSize);

            // The VM disk group metadata is looked up before the threshold check, even when the
            // disk is then skipped.
            DiskGroup virtualStandbyVolumeMetadata = _applianceModelMetadataService.GetDiskGroup(enclosure.EnclosureName, "VM");

            // For example, with 0.8 GiB remaining and 2 GiB desired, the planned size is 0.8 GiB,
            // so the disk is skipped.
            if (plannedSize < VirtualStandbyVolumeSizeThreshold) // 1 GB threshold
            {
                Logger.Warn("Creating Virtual Standby volume has been skipped, because its size is too small.");
            }
            else
            {
                var parameters = new PhysicalApplianceVirtualDiskCreationParameters
                {
                    RaidType = targetRaid,
                    // Not need to set specific(target) RaidType, because this disk would be created from unallocated space. 
                    ControllerId = enclosure.Controller.Id,
                    DiskName = virtualStandbyVolumeMetadata.Label,
                    DiskSize = plannedSize,
                    PartitionStyle = virtualStandbyVolumeMetadata.PartitionStyle,
                    MakePartitionActive = false,
                    EnclosureId = enclosure.Id,
                };

                result.VirtualDisksToBeCreated.Add("VM", parameters);
            }
        }


        /// <summary>
        /// Returns null when no backup volume is configured; SingleOrDefault throws if more than
        /// one is configured.
        /// </summary>
        private PhysicalApplianceProvisioningVolume GetWindowsBackupVolume()
        {
            return _provisioningVolumesConfiguration.Value.BackupVolumes.SingleOrDefault();
        }

        /// <summary>
        /// Returns null when no RASR volume is configured; SingleOrDefault throws if more than one
        /// is configured.
        /// </summary>
        private PhysicalApplianceProvisioningVolume GetRasrVolume()
        {
            return _provisioningVolumesConfiguration.Value.RasrVolumes.SingleOrDefault();
        }

        /// <summary>
        /// Returns the smaller of the two sizes; for example, 50 GB available with 80 GB desired
        /// gives 50 GB.
        /// </summary>
        internal static ulong GetVirtualStandbyPlannedSize(ulong availableSpace, ulong virtualStandbyDesiredDiskSize)
        {
            ulong plannedSize;

            if (availableSpace < virtualStandbyDesiredDiskSize)
            {
                Logger.Warn(
                    "Desired Virtual Standby desired disk size is bigger than the space reserved for the disk. The Virtual Standby disk size will be reduced to {0} bytes.",
                    availableSpace);
                plannedSize = availableSpace;
            }
            else
            {
                plannedSize = virtualStandbyDesiredDiskSize;
            }

            return plannedSize;
        }

        /// <summary>
        /// Computes the Windows Backup size from the disks' legacy system partitions. If none are
        /// found, it uses the storage volume summaries instead. If that result is still 0, it falls
        /// back to the WINBCK disk group's default size in gigabytes.
        /// </summary>
        private ulong GetWindowsBackupPartitionSize(DiskGroup diskGroup)
        {
            ulong windowsBackupPartitionSize = GetWindowsBackupPartitionSize(_msftStorageMetadataService, () =>
            {
                // Fall back to the partition from the StorageMetadata
                var systemVolumes = _physicalApplianceMetadataService.GetAllStorageVolumesSummary().Where(sv => RaidVirtualDiskService.IsWellKnownLegacyVolumeName(sv.Name)).ToList();
                // Aggregate with a zero seed gives 0 for an empty list, which leads to the default
                // size below.
                return systemVolumes.Aggregate((ulong)0, (total, next) => total + next.Capacity);
            });
            if (windowsBackupPartitionSize != 0)
            {
                return windowsBackupPartitionSize;
            }

            Logger.Debug("Failed to calculate proper Windows Backup size. Using the default: {0} GB", diskGroup.Size);
            return (ulong)diskGroup.Size.Value * 1024ul * 1024ul * 1024ul;
        }

        /// <summary>
        /// The size of the system volumes found on the disks (or given by the fallback), 0 when there are none.
        /// </summary>
        internal static ulong GetWindowsBackupPartitionSize(IMsftStorageMetadataService msftStorageMetadataService, Func<ulong> fallbackSystemVolumeSize)
        {
            // get the current systemRoot Server Volume size and use that to set the WINBCK size
            ulong systemVolumeSize = 0;
            // Partitions are collected across all disks, and only those with a volume whose label
            // is a well-known legacy name are kept.
            var legacyPartitions = msftStorageMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries)
                .Where(p => p.VolumeSummary != null && RaidVirtualDiskService.IsWellKnownLegacyVolumeName(p.VolumeSummary.FileSystemLabel)).ToList();

            // If we have multiple candidates... sum up their size.
            if (legacyPartitions.Any())
            {
                systemVolumeSize = legacyPartitions.Aggregate((ulong)0, (total, next) => total + next.Size);
            }
            else
            {
                // The fallback is called only when no partition matched, so its cost is paid only
                // in that case.
                systemVolumeSize = fallbackSystemVolumeSize();
            }

            Logger.Debug("The required Windows Backup size determined: {0} bytes", systemVolumeSize);
            // Adds 5% headroom over the system volume size, using double arithmetic.
            var windowsBackupSize = systemVolumeSize * 1.05;

            // Converts to GiB and rounds up to the next multiple of 5. For example, 60 GiB becomes
            // 63 GiB, Ceiling(63 / 5) is 13, and the result is 65 GiB; exactly 100 GiB becomes 105
            // GiB.
            var winBackupInGbs = windowsBackupSize / VirtualStandbyVolumeSizeThreshold;
            var roundedWindowsBackup = (ulong)(Math.Ceiling(winBackupInGbs / 5) * 5);
            // Any nonzero system size rounds up to at least 5 GiB, so 0 is returned only when no
            // system volume size was found.
            if(roundedWindowsBackup != 0)
            {
                Logger.Debug("Rounded up the value to {0} GB", roundedWindowsBackup);
                return roundedWindowsBackup * VirtualStandbyVolumeSizeThreshold;
            }

            return 0;
        }

        /// <summary>
        /// Replaces the Lazy so that the configuration is read again on next use; in this class it
        /// is called only from the constructor.
        /// </summary>
        private void RefreshProvisioningVolumesConfiguration()
        {
            _provisioningVolumesConfiguration = new Lazy<ProvisioningVolumesConfiguration>(() => _provisioningConfigurationService.ReadProvisioningConfiguration());
        }

        /// <summary>
        /// The REPO disk group's RAID type is the target. G9X and UGX always use it alone. Other
        /// models use it when the enclosure supports it, and otherwise offer every available type
        /// so that the caller picks the one with the most space. An empty result makes
        /// GenerateProvisioningPlan throw.
        /// </summary>
        private IEnumerable<RaidType> GetTargetRaidTypes(IEnclosure internalEnclosure)
        {
            RaidType aimToReachRaidType = _applianceModelMetadataService.GetDiskGroup(internalEnclosure.EnclosureName, "REPO").GetRaidType();
            List<RaidType> utilizeAvailableRaidTypes = new List<RaidType>();
            if (_coreFeaturesProvider.ApplianceModel == ApplianceModelType.G9X || _coreFeaturesProvider.ApplianceModel == ApplianceModelType.UGX)
            {
                utilizeAvailableRaidTypes.Add(aimToReachRaidType);
                Logger.Debug("Special case for {0}, using {1} configuration", ApplianceModelConfiguration.ModelType, aimToReachRaidType);
            }
            else
            {
                RaidTypeCollection getRaidTypes = _raidVirtualDiskService.GetAvailableRaidTypesForEnclosure(internalEnclosure);
                if (getRaidTypes.Contains(aimToReachRaidType))
                {
                    utilizeAvailableRaidTypes.Add(aimToReachRaidType);
                    Logger.Debug("Default configuration is available: {0}", aimToReachRaidType);
                }
                else
                {
                    utilizeAvailableRaidTypes.AddRange(getRaidTypes);
                    Logger.Debug("Default configuration is not available, will choose from existing: {0}", string.Join(", ", getRaidTypes));
                }
            }

            return utilizeAvailableRaidTypes;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception simply means that there is no partition")]
        private bool IsRecoveryPartitionAvailable()
        {
            Logger.Debug("Checking whether Recovery partition is available");
            try
            {
                IMsftPartition recoveryPartition = _rasrContentHelper.FindRecoveryPartition();
                return (recoveryPartition != null);
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Recovery partition cannot be detected on this environment");
                return false;
            }
        }
    }
}
