/*
 * Reports the storage volumes on a physical appliance, grows its repositories and estimates how
 * much space a repository can get. Volume lists are built by joining the metadata service's
 * storage volume summaries with Windows partition summaries on disk number. Each volume is then
 * marked valid against the provisioning configuration. On the Cloud appliance model, expanding and
 * estimating first look at free space on volumes the repository already uses for the requested
 * controller and enclosure, and fall back to the base class's RAID-based path otherwise. The
 * constructor also subscribes to storage component status changes and turns each one into a
 * hardware event.
 */
namespace Replay.Core.Implementation.Appliance.Physical
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;

    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Appliance;
    using Replay.Common.Contracts.Appliance.Physical;
    using Replay.Common.Contracts.Appliance.Physical.Provisioning;
    using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
    using Replay.Common.Contracts.Appliance.Provisioning;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.Appliance;
    using Replay.Common.Implementation.Appliance.Physical;
    using Replay.Core.Contracts.Appliance;
    using Replay.Core.Contracts.Appliance.Physical;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions;
    using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Implementation.Appliance.Jobs;
    using Replay.Core.Implementation.Appliance.Ftbu;
    using Replay.Core.Implementation.Appliance.Physical.Ftbu;
    using Replay.Localization.Base.Contracts;
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    /// Physical-appliance specialisation of the shared appliance service: it supplies the volume
    /// discovery, capacity and provisioning-plan hooks that the base class calls, and it relays
    /// storage status changes as events.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class is a core of appliance related functionality")]
    public sealed class PhysicalApplianceService : ApplianceServiceBase<PhysicalApplianceServiceConfiguration>, IPhysicalApplianceService
    {
        /// <summary>
        /// Passed to the base constructor as the name of this service's configuration section.
        /// </summary>
        public const string ServiceConfigurationName = "VirtualApplianceService";

        /// <summary>
        /// Used only to read unallocated RAID space on a controller and enclosure when estimating
        /// capacity.
        /// </summary>
        private readonly IRaidVirtualDiskService _raidVirtualDiskService;

        /// <summary>
        /// Source of storage volume and controller summaries, and of the status-change event
        /// subscribed to in the constructor.
        /// </summary>
        private readonly IPhysicalApplianceMetadataService _physicalApplianceMetadataService;

        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Queried for free space on a mount point; the UserAvailable figure drives both expansion
        /// and capacity estimates.
        /// </summary>
        private readonly IWin32 _win32;

        /// <summary>
        /// Appends new repository files when a Cloud-model expansion is satisfied from existing
        /// volume space.
        /// </summary>
        private readonly IDvmRepositoryService _repositoryService;

        private readonly IPhysicalApplianceProvisioningConfigurationService _provisioningConfigurationService;

        private readonly ICoreFeaturesProvider _coreFeaturesProvider;
        
        public PhysicalApplianceService(
            IRepositoriesProvider repositoriesProvider,
            IVersionLimitationManager versionLimitationManager,
            IRaidVirtualDiskService raidVirtualDiskService,
            IPhysicalApplianceMetadataService physicalApplianceMetadataService,
            IEventGenerator eventGenerator,
            IBackgroundJobService backgroundJobService,
            IWin32 win32,
            IDvmRepositoryService repositoryService,
            ICreateApplianceVolumeJobRequestFactory createApplianceVolumeJobRequestFactory,
            IProvisioningPlanner provisioningPlanner,
            ILicenseSpaceProvider licenseSpaceProvider,
            IMsftStorageMetadataService msftStorageMetadataService,
            IApplianceVirtualDiskService applianceVirtualDiskService,
            IPhysicalApplianceProvisioningConfigurationService provisioningConfigurationService, 
            IConfigurationService configurationService, 
            ICoreFeaturesProvider coreFeaturesProvider)
            : base(versionLimitationManager, repositoriesProvider, licenseSpaceProvider, applianceVirtualDiskService, backgroundJobService, createApplianceVolumeJobRequestFactory, provisioningPlanner, msftStorageMetadataService, configurationService, ServiceConfigurationName)
        {
            _raidVirtualDiskService = raidVirtualDiskService;
            _physicalApplianceMetadataService = physicalApplianceMetadataService;
            _eventGenerator = eventGenerator;
            _win32 = win32;
            _repositoryService = repositoryService;
            _provisioningConfigurationService = provisioningConfigurationService;
            _coreFeaturesProvider = coreFeaturesProvider;
            // The subscription is made here and is never removed in this class, so the service
            // receives status changes for as long as the metadata service holds the handler.
            _physicalApplianceMetadataService.StorageComponentStatusChanged += StorageComponentStatusChangedEventHandler;
        }

        public PhysicalApplianceStorageVolumeCollection GetApplianceVolumes()
        {
            // Checked before partitions are read so that an appliance with no storage volumes
            // returns an empty collection without querying disks.
            var storageVolumeSummaryCollection = _physicalApplianceMetadataService.GetAllStorageVolumesSummary();
            if (!storageVolumeSummaryCollection.Any())
            {
                Logger.Debug("No storage volumes found on the Appliance. Nothing to analyze");

                return new PhysicalApplianceStorageVolumeCollection();
            }

            // Flattens every disk's partitions into one list; a partition is later matched to its
            // storage volume through its disk number.
            var msftPartitions = MsftStorageMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();
            if (!msftPartitions.Any())
            {
                Logger.Debug("No volumes found on the Appliance. Nothing to analyze");

                return new PhysicalApplianceStorageVolumeCollection();
            }

            return CollectApplianceStorageVolumes(msftPartitions, storageVolumeSummaryCollection);
        }

        public PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId)
        {
            // Resolves the repository through the base class, then narrows the volumes to those
            // backing its files or its mount point.
            var repository = GetRepositoryById(repositoryId);
            return GetApplianceVolumesByRepositoryInternal(repository);
        }

        public override void ExpandApplianceRepository(ExpandApplianceRepositoryRequest request)
        {
            var repository = GetRepositoryById(request.RepositoryId);
            
            // Only the Cloud model tries to place the expansion as a new file on an existing
            // volume; other models, and the fallback cases below, go straight to the base
            // implementation.
            if (_coreFeaturesProvider.ApplianceModel == ApplianceModelType.Cloud)
            {
                // Appliances of CloudRecovery type provision volumes per capacity - we must spread them across healthy disks
                var applianceStorageVolumes = GetApplianceVolumesByRepositoryInternal(repository);

                // The creation parameters are cast to the physical type, so any other parameter
                // type throws here; controller and enclosure ids are compared case-insensitively.
                var availableVolumesForRepository = applianceStorageVolumes.Where(rv => string.Equals(rv.ControllerId, ((PhysicalApplianceVirtualDiskCreationParameters)request.VirtualDiskCreationParameters).ControllerId,
                    StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(rv.EnclosureId, ((PhysicalApplianceVirtualDiskCreationParameters)request.VirtualDiskCreationParameters).EnclosureId,
                    StringComparison.OrdinalIgnoreCase)).ToList();

                if (availableVolumesForRepository.Any())
                {
                    // Takes the largest volume whose first mount point has enough user-available
                    // space. For example, volumes of 4 TB and 2 TB with 1 TB and 3 TB free and a 2
                    // TB request select the 2 TB volume. Each candidate volume needs at least one
                    // mount point, because First is called on it.
                    var expandVolume =
                        availableVolumesForRepository.OrderByDescending(ev => ev.Size).FirstOrDefault(ev => _win32.GetDiskFreeSpaceInfo(ev.MountPoints.First()).UserAvailable >= request.VirtualDiskCreationParameters.DiskSize);


                    if (expandVolume != null)
                    {
                        // The new file goes under the mount point whose path contains DLDisks,
                        // matched case-insensitively; First throws if the chosen volume has no
                        // such mount point.
                        var expandVolumeDrive = expandVolume.MountPoints.First(x => x.ToUpperInvariant().Contains("DLDisks".ToUpperInvariant()));

                        // The current file count becomes the suffix, so a repository with 3 file
                        // configurations gets File_3.
                        var filesCount = repository.Configuration.FileConfigurations.Count;
                        var expandFilePath = System.IO.Path.Combine(expandVolumeDrive, string.Format(CultureInfo.InvariantCulture, "File_{0}", filesCount));

                        var newFileSpecifications = new Collection<RepositoryFileSpecification>
                        {
                            new RepositoryFileSpecification
                            {
                                // Data and metadata share the same path for files added this way.
                                DataPath = expandFilePath,
                                MetadataPath = expandFilePath,
                                Size = request.VirtualDiskCreationParameters.DiskSize
                            }
                        };

                        Logger.Info("Expanding repository.\n\tRepository name: {0}.\n\tRepository location: {1}\n\tExpand size: {2}",
                            repository.Name,
                            expandFilePath,
                            ByteCount.Format(request.VirtualDiskCreationParameters.DiskSize));

                        // Returning right after the append keeps the base class from also
                        // provisioning a new virtual disk for the same request.
                        _repositoryService.AppendFiles(repository, newFileSpecifications);

                        return;
                    }
                }
            }

            // Reached for non-Cloud models, for a Cloud repository with no volume on the requested
            // controller and enclosure, and when none of those volumes has enough free space.
            base.ExpandApplianceRepository(request);
        }

        protected override void ApplyConfiguration(PhysicalApplianceServiceConfiguration oldConfiguration, PhysicalApplianceServiceConfiguration newConfiguration)
        {
        }

        protected override ulong GetPhysicallyAvailableSpaceForRepository(EstimateRepositoryCapacityRequestBase estimateRepositoryCapacityRequest, IDvmRepository repository)
        {
            // Callers must pass the physical request type; any other type makes this cast throw.
            var request = (PhysicalApplianceEstimateRepositoryCapacityRequest)estimateRepositoryCapacityRequest;
            var controllerSummary = _physicalApplianceMetadataService.GetControllerSummary(request.TargetControllerId);
            // The controller is looked up by TargetControllerId, but the error text is formatted
            // with TargetEnclosureId.
            if (controllerSummary == null)
            {
                var message = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.ControllerWithEnclosureNotFoundError, request.TargetEnclosureId);
                throw new InvalidOperationException(message);
            }

            // The baseline answer is the RAID space on the controller and enclosure that is still
            // unallocated for the requested RAID type.
            var availableUnallocatedSpace = _raidVirtualDiskService.GetAvailableUnallocatedSpace(
                 controllerSummary.Id,
                 request.TargetEnclosureId,
                 request.TargetRaidType);

            // Existing volume space is only considered when a repository is named, that is when an
            // existing repository is being grown rather than a new one created.
            if (!string.IsNullOrEmpty(request.RepositoryId) && _coreFeaturesProvider.ApplianceModel == ApplianceModelType.Cloud)
            {
                // Appliances of CloudRecovery type provision volumes per capacity - we must spread them across healthy disks
                // Since we always expand the repository on the same disk, the space we have left on the disk is the same for all volumes of that type
                var availableDiskSpace = GetAvailableSpaceForRepositoryExpandOnCopperhead(repository, request.TargetControllerId, request.TargetEnclosureId);
                // The larger of the two figures wins. For example, 2 TB unallocated and 5 TB free
                // on a repository volume give 5 TB, which matches the volume-first choice made in
                // ExpandApplianceRepository.
                availableUnallocatedSpace = Math.Max(availableUnallocatedSpace, availableDiskSpace);
            }

            return availableUnallocatedSpace;
        }

        protected override ProvisioningPlanParametersBase CreateProvisioningPlanParametersForWindowsBackupVolume()
        {
            // The plan asks for the Windows backup virtual disk only; no RASR disk and no virtual
            // standby space are requested, and the exception flag is switched on.
            var planParameters = new PhysicalApplianceProvisioningPlanParameters
            {
                CreateRasrVirtualDisk = false,
                VirtualStandbyDesiredDiskSize = 0,
                EnableExceptions = true,
                CreateWinBackupVirtualDisk = true,
            };

            return planParameters;
        }

        private PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepositoryInternal(IDvmRepository repository)
        {
            // The distinct data paths come first; metadata paths are added only when they differ
            // from every data path, so each path appears once.
            var repositoryFilesMountPoints = repository.Configuration.FileConfigurations.Select(fc => fc.Specification.DataPath).Distinct()
                .ToList();

            var repositoryFilesMetadataMountPoints = repository.Configuration.FileConfigurations.Select(fc => fc.Specification.MetadataPath)
                .Distinct().Except(repositoryFilesMountPoints).ToList();

            if (repositoryFilesMetadataMountPoints.Any())
            {
                repositoryFilesMountPoints.AddRange(repositoryFilesMetadataMountPoints);
            }

            // The repository's own mount point is built from the base template and the repository
            // name and checked alongside its file paths.
            var repositoryMountPoint = string.Format(CultureInfo.InvariantCulture, ApplianceRepositoryMountPointTemplate, repository.Name);
            var storageVolumeSummaryCollection = _physicalApplianceMetadataService.GetAllStorageVolumesSummary();
            if (!storageVolumeSummaryCollection.Any())
            {
                Logger.Debug("No storage volumes found on the Appliance. Nothing to analyze");

                return new PhysicalApplianceStorageVolumeCollection();
            }

            // Unlike GetApplianceVolumes, this method does not return early when there are no
            // partitions; the empty-result check below covers that case.
            var msftPartitions = MsftStorageMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();
            var partitions = new Collection<MsftPartitionSummary>();
            // Partitions without access paths are skipped because they have no path that could
            // match a repository location.
            foreach (var partition in msftPartitions.Where(p => p.AccessPaths != null && !partitions.Contains(p)))
            {
                if (IsRepositoryPartition(repositoryMountPoint, repositoryFilesMountPoints, partition))
                {
                    partitions.Add(partition);
                }
            }

            // An empty result here means none of the appliance's partitions hold this repository's
            // files or mount point.
            if (!partitions.Any())
            {
                Logger.Debug("No volumes that contain repositories found on the Appliance. Nothing to analyze");

                return new PhysicalApplianceStorageVolumeCollection();
            }

            return CollectApplianceStorageVolumes(partitions, storageVolumeSummaryCollection);
        }

        private PhysicalApplianceStorageVolumeCollection CollectApplianceStorageVolumes(IEnumerable<MsftPartitionSummary> partitions,
            StorageVolumeSummaryCollection storageVolumes)
        {
            var applianceStorageVolumes = new PhysicalApplianceStorageVolumeCollection();
            // Read once per call and shared by every partition's validity check.
            var provisioningVolumesConfiguration = _provisioningConfigurationService.ReadProvisioningConfiguration();
            foreach (var partition in partitions)
            {
                var applianceVolume = new PhysicalApplianceStorageVolume
                {
                    Size = partition.Size
                };
                if (partition.AccessPaths != null)
                {
                    // Paths starting with \\? (volume GUID paths) are left out, so MountPoints
                    // holds only drive letters and folder mount points; it can therefore be empty
                    // even when AccessPaths is not.
                    applianceVolume.MountPoints.AddRange(
                        partition.AccessPaths.Where(ap => !ap.StartsWith(@"\\?", StringComparison.OrdinalIgnoreCase)));
                }

                // SingleOrDefault throws if two storage volume summaries report the same disk
                // system number.
                var storageVolumeSummary =
                    storageVolumes.SingleOrDefault(s => s.DiskSystemNumber == partition.DiskNumber);
                // A partition whose disk has no storage volume summary is left out of the result,
                // even though its size and mount points were already filled in.
                if (storageVolumeSummary == null)
                {
                    continue;
                }

                applianceVolume.ControllerName = storageVolumeSummary.ControllerName;
                // A volume can span several enclosures, so their names are joined with a comma and
                // space, while EnclosureId holds a single id.
                applianceVolume.EnclosureName = string.Join(", ", storageVolumeSummary.EnclosuresName);
                applianceVolume.ControllerId = storageVolumeSummary.ControllerId;
                applianceVolume.EnclosureId = storageVolumeSummary.EnclosureId;
                applianceVolume.VolumeName = partition.VolumeSummary == null ? string.Empty : partition.VolumeSummary.FileSystemLabel;
                applianceVolume.IsValid = IsVolumeValid(provisioningVolumesConfiguration.AllVolumes, storageVolumeSummary, partition);

                applianceStorageVolumes.Add(applianceVolume);
            }

            return applianceStorageVolumes;
        }

        /// <summary>
        /// A volume counts as valid when its storage volume name or its file-system label is a
        /// well-known legacy volume name, or when its device id appears among the provisioned
        /// volumes, compared case-insensitively.
        /// </summary>
        private static bool IsVolumeValid(IEnumerable<PhysicalApplianceProvisioningVolume> volumes, StorageVolumeSummary storageVolume, MsftPartitionSummary partition)
        {
            var validVolumeNames = new List<string>();
            // Empty names and labels are skipped so that they are never tested against the legacy
            // name list.
            if (!string.IsNullOrEmpty(storageVolume.Name))
            {
                validVolumeNames.Add(storageVolume.Name);
            }

            if (partition.VolumeSummary != null
                && !string.IsNullOrEmpty(partition.VolumeSummary.FileSystemLabel))
            {
                validVolumeNames.Add(partition.VolumeSummary.FileSystemLabel);
            }

            return validVolumeNames.Any(RaidVirtualDiskService.IsWellKnownLegacyVolumeName)
                   || volumes.Any(v => string.Equals(v.DeviceId, storageVolume.DeviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps each storage component's new display status to an event level: Healthy raises an
        /// info event, Degraded an error event, and Rebuilding, Syncing and any other status a
        /// warning event. The source message is passed through unchanged.
        /// </summary>
        private void StorageComponentStatusChangedEventHandler(object sender, StorageComponentStatusChangedEventArgs args)
        {
            switch (args.NewComponentDisplayStatus)
            {
                case StorageComponentDisplayStatus.Healthy:
                    _eventGenerator.GenerateEvent(typeof(StorageHardwareInfoEvent), new StorageHardwareInfoDetailsInfo
                    {
                        EventMessage = args.Message
                    });
                    break;
                case StorageComponentDisplayStatus.Degraded:
                    _eventGenerator.GenerateEvent(typeof(StorageHardwareErrorEvent), new StorageHardwareErrorDetailsInfo
                    {
                        EventMessage = args.Message
                    });
                    break;
                case StorageComponentDisplayStatus.Rebuilding:
                case StorageComponentDisplayStatus.Syncing:
                    _eventGenerator.GenerateEvent(typeof(StorageHardwareWarningEvent), new StorageHardwareWarningDetailsInfo
                    {
                        EventMessage = args.Message
                    });
                    break;
                // Statuses not named above, including any added to the enum later, are reported at
                // warning level.
                default:
                    _eventGenerator.GenerateEvent(typeof(StorageHardwareWarningEvent), new StorageHardwareWarningDetailsInfo
                    {
                        EventMessage = args.Message
                    });
                    break;
            }
        }

        /// <summary>
        /// Returns the largest user-available free space among the repository's volumes on the
        /// given controller and enclosure, or 0 if it has none there. Each volume's first mount
        /// point is queried, so a matching volume with no mount points makes First throw.
        /// </summary>
        private ulong GetAvailableSpaceForRepositoryExpandOnCopperhead(IDvmRepository repository, string controllerId, string enclosureId)
        {
            var applianceStorageVolumes = GetApplianceVolumesByRepositoryInternal(repository);

            var availableVolumesForRepository = applianceStorageVolumes.Where(rv => string.Equals(rv.ControllerId, controllerId,
                                                                                   StringComparison.OrdinalIgnoreCase) &&
                                                                               string.Equals(rv.EnclosureId, enclosureId,
                                                                                   StringComparison.OrdinalIgnoreCase)).ToList();

            return availableVolumesForRepository.Any() ? availableVolumesForRepository.Select(v =>_win32.GetDiskFreeSpaceInfo(v.MountPoints.First()).UserAvailable).Max() : 0;
        }
    }
}
