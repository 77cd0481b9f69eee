/*
 * Serves storage information for a virtual appliance: cached descriptors of attached disks and of
 * disks in storage locations, free space per storage location, and volume summaries for the whole
 * appliance or for one repository. Disk descriptors are loaded from the appliance instance and
 * kept in MemoryCache.Default under a single key. The service's own cache reads, refreshes and
 * evictions all take _diskDescriptorsCacheLock. Disk add and delete events from the virtual disk
 * service either reload the cache or only evict it, depending on AutoRefreshCacheOnExpire. Volume
 * summaries come from the MSFT storage metadata service and are checked against the provisioning
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Contracts.Cache;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Appliance.Ftbu;
using Replay.Core.Implementation.Appliance.Jobs;
using Replay.Core.Implementation.Appliance.Virtual.Ftbu;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Appliance.Virtual
{
	/// <summary>
	///     This implementation of the virtual appliance service allows the user to work with virtual appliance.
	/// </summary>
	public class VirtualApplianceService : ApplianceServiceBase<VirtualApplianceServiceConfiguration>, IVirtualApplianceService
	{
		/// <summary>
		/// Configuration section name handed to the base class, which also persists a default
		/// configuration under it.
		/// </summary>
		public const string ServiceConfigurationName = @"VirtualApplianceService";

		/// <summary>
		/// One cache entry holds both disk collections, so they are always loaded, expired and
		/// evicted together.
		/// </summary>
		private const string DiskDescriptorsCacheKey = @"DiskDescriptorsCacheKey";
		/// <summary>
		/// A volume with this file system label is treated as valid in IsVolumeValid without
		/// looking for a .volumeid file; the match ignores case.
		/// </summary>
		private const string WellKnownOperatingSystemVolumeName = @"OS";
		/// <summary>
		/// Serializes the check-then-load in RetrieveApplianceStorageMetadataCacheThreadUnsafe, so
		/// two callers cannot both miss the cache and load twice.
		/// </summary>
		private readonly object _diskDescriptorsCacheLock = new object();
		private readonly IVirtualApplianceInstanceProvider _virtualApplianceInstanceProvider;
		private readonly IHypervisorAccountInformationProvider _hypervisorAccountInformationProvider;
		private readonly IVirtualApplianceProvisioningConfigurationService _provisioningConfigurationService;
		private readonly IDirectoryResolver _directoryResolver;
		private readonly IMonitorFactory _monitorFactory;
		private readonly IPolicyFactory _policyFactory;

		public VirtualApplianceService(
			IVersionLimitationManager versionLimitationManager,
			IRepositoriesProvider repositoriesProvider,
			ILicenseSpaceProvider licenseSpaceProvider,
			IApplianceVirtualDiskService applianceVirtualDiskService,
			IBackgroundJobService backgroundJobService,
			ICreateApplianceVolumeJobRequestFactory createApplianceVolumeJobRequestFactory,
			IProvisioningPlanner provisioningPlanner,
			IVirtualApplianceInstanceProvider virtualApplianceInstanceProvider,
			IHypervisorAccountInformationProvider hypervisorAccountInformationProvider,
			IMsftStorageMetadataService msftStorageMetadataService,
			IVirtualApplianceProvisioningConfigurationService provisioningConfigurationService,
			IDirectoryResolver directoryResolver,
			IConfigurationService configurationService,
			IMonitorFactory monitorFactory,
			IPolicyFactory policyFactory)
			: base(versionLimitationManager, repositoriesProvider, licenseSpaceProvider, applianceVirtualDiskService, backgroundJobService,
				   createApplianceVolumeJobRequestFactory, provisioningPlanner, msftStorageMetadataService,
				   configurationService, ServiceConfigurationName, persistDefaultConfiguration: true)
		{
			_virtualApplianceInstanceProvider = virtualApplianceInstanceProvider;
			_hypervisorAccountInformationProvider = hypervisorAccountInformationProvider;
			_provisioningConfigurationService = provisioningConfigurationService;
			_directoryResolver = directoryResolver;
			_monitorFactory = monitorFactory;
			_policyFactory = policyFactory;

			// CurrentConfiguration is read when the event fires, not when the handler is built.
			// With auto-refresh on, the cache is rebuilt at once, and
			// ForceApplianceStorageMetadataUpdate takes the lock itself. With it off, the entry is
			// only dropped, and the next read reloads it.
			EventHandler recalculateStorage = (sendre, args) =>
				{
					if (CurrentConfiguration.AutoRefreshCacheOnExpire)
						{
							ForceApplianceStorageMetadataUpdate();
						}
					else
						{
							lock (_diskDescriptorsCacheLock)
								{
									SafeRemoveMetadataFromCache(DiskDescriptorsCacheKey);
								}
						}
				};

			ApplianceVirtualDiskService.DiskAdded += recalculateStorage;
			ApplianceVirtualDiskService.DiskDeleted += recalculateStorage;
		}

		/// <summary>
		/// Loads the descriptors on the first call or after eviction or expiry; later calls return
		/// the cached collection until then.
		/// </summary>
		public VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance()
		{
			lock (_diskDescriptorsCacheLock)
				{
					var container = RetrieveApplianceStorageMetadataCacheThreadUnsafe();
					return container?.AttachedDisks;
				}
		}

		public VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations()
		{
			lock (_diskDescriptorsCacheLock)
				{
					var container = RetrieveApplianceStorageMetadataCacheThreadUnsafe();
					return container?.DisksInStorageLocations;
				}
		}

		/// <summary>
		/// Asks the live appliance instance directly; free space is never cached, unlike the disk
		/// descriptors.
		/// </summary>
		public ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation)
		{
			var instance = _virtualApplianceInstanceProvider.GetInstance();

			var freeSpace = instance.GetFreeSpace(storageLocation);
			return freeSpace;
		}

		public VirtualApplianceStorageVolumeCollection GetApplianceVolumes()
		{
			// Flattens the partitions of every disk, so each partition on the appliance becomes
			// one volume entry.
			var partitions = MsftStorageMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries);
			return CollectApplianceStorageVolumes(partitions);
		}

		public VirtualApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId)
		{
			// GetRepositoryById is a base-class lookup; any failure for an unknown id comes from
			// there.
			var repository = GetRepositoryById(repositoryId);
			return GetApplianceVolumesByRepositoryInternal(repository);
		}

		/// <summary>
		/// Eviction and reload happen under one lock hold, so no other caller of this service can
		/// read in between and trigger a second load.
		/// </summary>
		public void ForceApplianceStorageMetadataUpdate()
		{
			lock (_diskDescriptorsCacheLock)
				{
					SafeRemoveMetadataFromCache(DiskDescriptorsCacheKey);
					RetrieveApplianceStorageMetadataCacheThreadUnsafe();
				}
		}

		/// <summary>
		/// Nothing to apply, because the settings used here are read through CurrentConfiguration
		/// each time they are needed. The exception is the cache timeout, which is taken when an
		/// entry is stored.
		/// </summary>
		protected override void ApplyConfiguration(VirtualApplianceServiceConfiguration oldConfiguration, VirtualApplianceServiceConfiguration newConfiguration)
		{
		}

		/// <summary>
		/// The cast throws unless the request is a
		/// VirtualApplianceEstimateRepositoryCapacityRequest. Single throws if no storage location,
		/// or more than one, has the requested id.
		/// </summary>
		protected override ulong GetPhysicallyAvailableSpaceForRepository(EstimateRepositoryCapacityRequestBase estimateRepositoryCapacityRequest, IDvmRepository repository)
		{
			var virtualEstimateRepositoryCapacityRequest = (VirtualApplianceEstimateRepositoryCapacityRequest)estimateRepositoryCapacityRequest;
			var storageLocation = _hypervisorAccountInformationProvider.GetAvailableStorageLocations()
												.Single(x => x.Id == virtualEstimateRepositoryCapacityRequest.StorageLocationId);
			var freeSpace = GetFreeSpace(storageLocation);
			return freeSpace;
		}

		protected override ProvisioningPlanParametersBase CreateProvisioningPlanParametersForWindowsBackupVolume()
		{
			// Asks the planner only for the Windows backup disk, with no virtual standby disk size
			// and with exceptions enabled.
			var winBackupParameters =
				new VirtualApplianceProvisioningPlanParameters
					{
						VirtualStandbyDesiredDiskSize = 0,
						EnableExceptions = true,

						CreateWinBackupVirtualDisk = true
					};
			return winBackupParameters;
		}

		private VirtualApplianceStorageVolumeCollection GetApplianceVolumesByRepositoryInternal(IDvmRepository repository)
		{
			// Data paths are deduplicated because several file configurations can share one path.
			var dataLocations = repository.Configuration.FileConfigurations.Select(fc => fc.Specification.DataPath).Distinct().ToList();
			// Check if metadata is stored in a new "innovating" way - in a dedicated folder
			var metadataLocations = repository.Configuration.FileConfigurations.Select(fc => fc.Specification.MetadataPath)
											  .Distinct().Except(dataLocations).ToList();

			if (metadataLocations.Any())
				{
					dataLocations.AddRange(metadataLocations);
				}

			// Mount point prefix built from the base-class template and the repository name,
			// passed to IsRepositoryPartition.
			var mountPointToStartWith = string.Format(CultureInfo.InvariantCulture, ApplianceRepositoryMountPointTemplate, repository.Name);

			var allPartitions = MsftStorageMetadataService.GetMsftDisksSummary().SelectMany(d => d.PartitionSummaries).ToList();
			var partitions = new Collection<MsftPartitionSummary>();

			// Let's just analyze volumes which access path is configured to be in the insider directory 
			foreach (var p in allPartitions.Where(p => p.AccessPaths != null && !partitions.Contains(p)))
				{
					if (IsRepositoryPartition(mountPointToStartWith, dataLocations, p))
						{
							partitions.Add(p);
						}

				}

			// An empty collection, not null, is returned when nothing matches.
			if (!partitions.Any())
				{
					Logger.Debug(@"No volumes that contain repositories found on the Appliance. Nothing to analyze");
					return new VirtualApplianceStorageVolumeCollection();
				}

			var storageVolumes = CollectApplianceStorageVolumes(partitions);
			return storageVolumes;
		}

		/// <summary>
		/// Builds one volume entry per partition. The provisioning configuration is read once and
		/// reused for every validity check.
		/// </summary>
		private VirtualApplianceStorageVolumeCollection CollectApplianceStorageVolumes(IEnumerable<MsftPartitionSummary> partitions)
		{
			var applianceVolumesStorage = new VirtualApplianceStorageVolumeCollection();

			var provisioningConfig = _provisioningConfigurationService.ReadProvisioningConfiguration();

			foreach (var partition in partitions)
				{
					var applianceStorageVolume = new VirtualApplianceStorageVolume
						{
							Size = partition.Size,
							VolumeName = partition.VolumeSummary == null ? string.Empty : partition.VolumeSummary.FileSystemLabel,
							IsValid = IsVolumeValid(provisioningConfig.AllVolumes, partition)
						};

					if (partition.AccessPaths != null)
						{
							// Access paths beginning with \\? (volume GUID paths) are dropped, so
							// only drive letters and folder mount points are reported.
							applianceStorageVolume.MountPoints.AddRange(partition.AccessPaths.Where(ap => !ap.StartsWith(@"\\?", StringComparison.OrdinalIgnoreCase)));
						}

					applianceVolumesStorage.Add(applianceStorageVolume);
				}

			return applianceVolumesStorage;
		}

		/// <summary>
		/// OS, recovery and system partitions are valid by definition. Any other partition is valid
		/// only if a .volumeid file in one of its access paths has a name containing the
		/// VirtualDiskName of a provisioning volume.
		/// </summary>
		private bool IsVolumeValid(IEnumerable<VirtualApplianceProvisioningVolume> volumes, MsftPartitionSummary partition)
		{
			var volumeName = partition.VolumeSummary == null ? string.Empty : partition.VolumeSummary.FileSystemLabel;
			// GPT types are compared as GUID strings, ignoring case.
			if (string.Equals(volumeName, WellKnownOperatingSystemVolumeName, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(partition.GptType, GptPartitionGuidTypes.MicrosoftRecovery.ToString(), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(partition.GptType, GptPartitionGuidTypes.SystemPartition.ToString(), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			var volumeFilesWithinMountPointDirs = string.Empty;
			// A null AccessPaths yields no iterations, so the name stays empty and the method
			// returns false.
			foreach (var mountPointDir in partition.AccessPaths ?? Enumerable.Empty<string>())
				{
					// SingleOrDefault gives null when a directory has no .volumeid file and throws
					// when it has more than one. The first directory with a match ends the search.
					volumeFilesWithinMountPointDirs = _directoryResolver.GetFiles(mountPointDir, @"*.volumeid").SingleOrDefault();
					if (volumeFilesWithinMountPointDirs != null)
						{
							break;
						}
				}

			if(string.IsNullOrEmpty(volumeFilesWithinMountPointDirs))
				{
					return false;
				}

			var volumeFileInfo = new FileInfo(volumeFilesWithinMountPointDirs);
			var fileName = volumeFileInfo.Name;
			// Substring match on the file name. For example, REPOSITORY_2.volumeid is valid if any
			// volume's VirtualDiskName is REPOSITORY_2.
			var isVolumeValid = volumes.Any(vol => fileName.Contains(vol.VirtualDiskName));
			return isVolumeValid;
		}

		/// <summary>
		/// Fetches <see cref="VirtualApplianceDisksCacheContainer"/> from cache;
		/// Creates cache item in case if it is not created yet;
		/// Will require full lock on <see cref="_diskDescriptorsCacheLock"/> to proceed
		/// </summary>
		private VirtualApplianceDisksCacheContainer RetrieveApplianceStorageMetadataCacheThreadUnsafe()
		{
			// The as cast means an entry of any other type under this key is treated as missing
			// and replaced.
			var container = MemoryCache.Default.Get(DiskDescriptorsCacheKey) as VirtualApplianceDisksCacheContainer;

			if (container == null)
				{
					container = GetVirtualApplianceDisksMetadataInternal();
					// The entry's expiry and refresh behaviour come from
					// GetDiskInfoCacheItemPolicy.
					MemoryCache.Default.Set(DiskDescriptorsCacheKey, container, GetDiskInfoCacheItemPolicy());
				}

			return container;
		}

		[SuppressMessage(@"Microsoft.Design", @"CA1031:DoNotCatchGeneralExceptionTypes", Justification = @"This should not fail the Dispose step")]
		private static void SafeRemoveMetadataFromCache(string key)
		{
			try
				{
					MemoryCache.Default.Remove(key);
				}
			catch (Exception ex)
				{
					Logger.WarnException(ex, "Failed to remove cache entry: {0}", key);
				}
		}

		/// <summary>
		/// Internal method for loading all appliance disks metadata that will be available through appliance service.
		/// Should be called from within a block of code where <see cref="_diskDescriptorsCacheLock"/> is taken.
		/// Will always be supplied from <see cref="DiskDescriptorsCacheKey"/> cache key.
		/// </summary>
		private VirtualApplianceDisksCacheContainer GetVirtualApplianceDisksMetadataInternal()
		{
			// Both collections come from one appliance instance, so the snapshot is taken from the
			// same source.
			var virtualAppliance = _virtualApplianceInstanceProvider.GetInstance();
			var allVirtualApplianceDisks = virtualAppliance.GetDisksAttachedToVirtualAppliance();
			var virtualApplianceDisksInsideStorageLocations = virtualAppliance.GetDisksInVirtualApplianceStorageLocations();

			return new VirtualApplianceDisksCacheContainer
				       {
							AttachedDisks = allVirtualApplianceDisks,
							DisksInStorageLocations = virtualApplianceDisksInsideStorageLocations
				       };
		}

		private CacheItemPolicy GetDiskInfoCacheItemPolicy()
		{
			// The callback yields fresh metadata only while AutoRefreshCacheOnExpire is on, and
			// null otherwise. That flag is read when the callback runs, but the timeout is fixed
			// when the policy is created.
			var policy = _policyFactory.Create(() => CurrentConfiguration.AutoRefreshCacheOnExpire ? GetVirtualApplianceDisksMetadataInternal() : null,
											   CurrentConfiguration.DiskInfoCacheTimeout, _monitorFactory);

			return policy;
		}

		/// <summary>
		/// Pairs the two disk collections as one cached value.
		/// </summary>
		private sealed class VirtualApplianceDisksCacheContainer
		{
			public VirtualApplianceDiskDescriptorCollection AttachedDisks { get; set; }
			public VirtualApplianceDiskDescriptorCollection  DisksInStorageLocations { get; set; }
		}
	}
}
