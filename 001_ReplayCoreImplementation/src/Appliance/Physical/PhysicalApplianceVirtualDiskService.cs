/*
 * Names, validates and creates RAID virtual disks on a physical appliance. GenerateDefaultDiskName
 * maps a volume type to a model disk group, counts the volumes already provisioned for that type,
 * and picks the first "<label>_<n>" name not used by an existing storage volume.
 * ValidateVirtualDiskCreationParameters checks RAID type, size, enclosure health and free space.
 * CreateVirtualDisk enables disk auto-mount only while the RAID service creates the disk and a
 * partition and volume are made on it. It then refreshes the appliance storage metadata and raises
 * the disk-added event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Physical;
using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata;
using Replay.Common.Contracts.Appliance.Physical.ModelsMetadata.XmlContracts;
using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Appliance;
using Replay.Common.Implementation.OperatingSystem;
using Replay.Core.Contracts.Appliance;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Physical
{
	/// <summary>
	/// Provides functionality for working with appliance virtual disks.
	/// </summary>
	public class PhysicalApplianceVirtualDiskService : ApplianceVirtualDiskServiceBase, IApplianceVirtualDiskService
	{
		private readonly IRaidVirtualDiskService _raidVirtualDiskService;
		private readonly IPhysicalApplianceModelMetadataService _applianceModelMetadataService;
		private readonly IPhysicalApplianceMetadataService _physicalApplianceMetadataService;
		private readonly IPhysicalApplianceProvisioningConfigurationService _provisioningConfigurationService;
		private readonly IStorageObjectsProvider _storageObjectsProvider;

		/// <summary>
		/// Initializes a new instance of the <see cref="PhysicalApplianceVirtualDiskService"/> class.
		/// </summary>
		/// <param name="raidVirtualDiskService">Instance of <see cref="IRaidVirtualDiskService">IRaidVirtualDiskService</see>.</param>
		/// <param name="storageObjectsProviderFactory">Instance of the <see cref="IStorageObjectsProviderFactory"/>.</param>
		/// <param name="msftStorageObjectsProviderFactory">Instance of the <see cref="IMsftStorageObjectsProviderFactory"/>.</param>
		/// <param name="applianceModelMetadataService">Instance of the <see cref="IPhysicalApplianceModelMetadataService"/>.</param>
		/// <param name="physicalApplianceMetadataService">Instance of the <see cref="IPhysicalApplianceMetadataService"/>.</param>
		/// <param name="provisioningConfigurationService">Instance of the <see cref="IPhysicalApplianceProvisioningConfigurationService"/>.</param>
		public PhysicalApplianceVirtualDiskService(IRaidVirtualDiskService raidVirtualDiskService, IStorageObjectsProviderFactory storageObjectsProviderFactory,
			IMsftStorageObjectsProviderFactory msftStorageObjectsProviderFactory, IPhysicalApplianceModelMetadataService applianceModelMetadataService,
			IPhysicalApplianceMetadataService physicalApplianceMetadataService, IPhysicalApplianceProvisioningConfigurationService provisioningConfigurationService)
			: base(msftStorageObjectsProviderFactory)
		{
			_raidVirtualDiskService = raidVirtualDiskService;
			_applianceModelMetadataService = applianceModelMetadataService;
			_physicalApplianceMetadataService = physicalApplianceMetadataService;
			_provisioningConfigurationService = provisioningConfigurationService;
			// The storage objects provider is fetched once here, and every later call reuses it.
			_storageObjectsProvider = storageObjectsProviderFactory.GetStorageObjectsProvider();
		}

		/// <summary>
		/// Generates the default disk name for the specified volume type.
		/// </summary>
		/// <param name="volumeType">The <see cref="ApplianceVolumeTypes"/> for which the default disk name should be generated.</param>
		public string GenerateDefaultDiskName(ApplianceVolumeTypes volumeType)
		{
			var provisioningVolumes = _provisioningConfigurationService.ReadProvisioningConfiguration();

			PhysicalApplianceProvisioningVolumesCollection knownDisks = null;

			var controllers = _storageObjectsProvider.GetControllers().ToList();
			var enclosures = controllers.SelectMany(c => c.GetEnclosures()).ToList();

			// For a volume type outside the four cases, modelName and knownDisks both stay null,
			// and the null model name is passed to GetDiskGroup.
			string modelName = null;
			switch (volumeType)
			{
				case ApplianceVolumeTypes.Repository:
					modelName = "REPO";
					// A missing provisioning configuration leaves knownDisks null, so numbering
					// starts at 1.
					knownDisks = provisioningVolumes == null ? null : provisioningVolumes.RepositoryVolumes;
					break;
				case ApplianceVolumeTypes.Rasr:
					modelName = "BMR";
					knownDisks = provisioningVolumes == null ? null : provisioningVolumes.RasrVolumes;
					break;
				case ApplianceVolumeTypes.VirtualReserved:
					modelName = "VM";
					knownDisks = provisioningVolumes == null ? null : provisioningVolumes.VirtualReservedVolumes;
					break;
				case ApplianceVolumeTypes.Backup:
					modelName = "WINBCK";
					knownDisks = provisioningVolumes == null ? null : provisioningVolumes.BackupVolumes;
					break;
			}

			// Single throws unless exactly one enclosure sits behind an internal controller. That
			// enclosure's name and the model name select the disk group whose label forms the disk
			// name.
			DiskGroup diskGroup = _applianceModelMetadataService.GetDiskGroup(enclosures.Single(e => e.Controller.IsInternal).EnclosureName, modelName);

			// Volumes from every enclosure on every controller are checked for name clashes, not
			// just the internal one.
			var allAvailableDisks = enclosures.SelectMany(e => e.GetStorageVolumes()).ToList();
			return GenerateDefaultDiskName(knownDisks, diskGroup, allAvailableDisks);
		}

		/// <summary>
		/// Gets the provisioning virtual volumes of the specific <see cref="ApplianceVolumeTypes"/>.
		/// </summary>
		/// <param name="volumeType">Type of the <see cref="ApplianceVolumeTypes"/>.</param>
		public IEnumerable<ProvisioningVolumeBase> GetProvisioningVolumes(ApplianceVolumeTypes volumeType)
		{
			var provisioningVolumes = _provisioningConfigurationService.ReadProvisioningConfiguration();

			// Returns the provisioned volumes for the matching type; any other type gets an empty
			// array rather than null.
			switch (volumeType)
			{
				case ApplianceVolumeTypes.Rasr:
					return provisioningVolumes.RasrVolumes;
				case ApplianceVolumeTypes.Repository:
					return provisioningVolumes.RepositoryVolumes;
				case ApplianceVolumeTypes.VirtualReserved:
					return provisioningVolumes.VirtualReservedVolumes;
				case ApplianceVolumeTypes.Backup:
					return provisioningVolumes.BackupVolumes;
			}

			return new ProvisioningVolumeBase[] { };
		}

		/// <summary>
		/// Creates the new virtual disk using specified creation parameters.
		/// </summary>
		/// <param name="virtualDiskCreationParameters">Virtual disk creation parameters.</param>
		public new ApplianceDiskDescriptorBase CreateVirtualDisk(VirtualDiskCreationParametersBase virtualDiskCreationParameters)
		{
			ApplianceDiskDescriptorBase applianceDiskDescriptor = null;
			try
			{
				// The finally block sets auto-mount to disabled even when creation or partitioning
				// throws, whatever the state was before the call.
				DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Enabled);
				// The cast throws InvalidCastException for parameter types other than the physical
				// appliance type. The disk number reported by the RAID service picks the disk to
				// partition.
				applianceDiskDescriptor = _raidVirtualDiskService.CreateVirtualDisk((PhysicalApplianceVirtualDiskCreationParameters)virtualDiskCreationParameters);

				CreatePartitionAndVolumeOnTheDisk(virtualDiskCreationParameters, applianceDiskDescriptor.DiskNumber);
			}
			finally
			{
				DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Disabled);
			}

			// The metadata refresh and the event run only after creation succeeded; an exception
			// skips both.
			_physicalApplianceMetadataService.ForceApplianceStorageMetadataUpdate();

			OnDiskAdded(EventArgs.Empty);

			return applianceDiskDescriptor;
		}

		/// <summary>
		/// Validates the virtual disk creation parameters.
		/// </summary>
		/// <param name="virtualDiskCreationParameters">Instance of the <see cref="VirtualDiskCreationParametersBase"/>.</param>
		public void ValidateVirtualDiskCreationParameters(VirtualDiskCreationParametersBase virtualDiskCreationParameters)
		{
			var physicalApplianceVirtualDiskCreationParameters = (PhysicalApplianceVirtualDiskCreationParameters)virtualDiskCreationParameters;

			// RAID 0 and RAID 1 are rejected with a localized message naming the type.
			if (physicalApplianceVirtualDiskCreationParameters.RaidType == RaidType.Raid0 || physicalApplianceVirtualDiskCreationParameters.RaidType == RaidType.Raid1)
			{
				string raidTypeNotSupported = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.RaidTypeNotSupported, physicalApplianceVirtualDiskCreationParameters.RaidType.ToLocalizedString());
				throw new UnableToCreateApplianceVolumeException(raidTypeNotSupported);
			}

			// A zero size is rejected before the controller is queried.
			if (virtualDiskCreationParameters.DiskSize == 0)
			{
				throw new UnableToCreateApplianceVolumeException(ApplianceLocalization.DiskSizeIsNotSpecified);
			}

			// Enclosure health is checked before free space, so an unhealthy enclosure fails
			// regardless of size.
			_raidVirtualDiskService.VerifyEnclosureDisksHealth(physicalApplianceVirtualDiskCreationParameters.ControllerId, physicalApplianceVirtualDiskCreationParameters.EnclosureId);

			ulong unallocatedSpace = _raidVirtualDiskService.GetAvailableUnallocatedSpace(
				physicalApplianceVirtualDiskCreationParameters.ControllerId, 
				physicalApplianceVirtualDiskCreationParameters.EnclosureId, 
				physicalApplianceVirtualDiskCreationParameters.RaidType
				);
			// The subtraction only runs when the request exceeds free space, so the unsigned value
			// cannot wrap. With 500 GB free and 800 GB requested, the message reports 300 GB more
			// needed, formatted by ByteCount.Format.
			if (unallocatedSpace < physicalApplianceVirtualDiskCreationParameters.DiskSize)
			{
				ulong required = physicalApplianceVirtualDiskCreationParameters.DiskSize - unallocatedSpace;
				string exceptionMessage = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.PhysicalSpaceLimitReached, ByteCount.Format(required));
				throw new UnableToCreateApplianceVolumeException(exceptionMessage);
			}
		}

		/// <summary>
		/// Numbering starts at the known disk count plus one, and the number climbs past any clash,
		/// ignoring case. With label "L", two known disks and an existing volume named "l_3", the
		/// loop moves on and returns "L_4". A null allAvailableDisks skips the clash check.
		/// </summary>
		private static string GenerateDefaultDiskName(PhysicalApplianceProvisioningVolumesCollection knownDisks, DiskGroup diskGroup,
			IList<IStorageVolume> allAvailableDisks)
		{
			int currentDiskNumber = knownDisks == null ? 0 : knownDisks.Count;
			currentDiskNumber++;

			string diskName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", diskGroup.Label, currentDiskNumber);

			while (allAvailableDisks != null && allAvailableDisks.Any(d => string.Equals(d.Name, diskName, StringComparison.OrdinalIgnoreCase)))
			{
				currentDiskNumber++;
				diskName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", diskGroup.Label, currentDiskNumber);
			}

			return diskName;
		}
	}
}
