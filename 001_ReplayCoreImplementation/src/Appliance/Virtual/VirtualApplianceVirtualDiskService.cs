/*
 * Creates, deletes, names and validates virtual disks on a virtual appliance, acting through the
 * hypervisor-backed appliance instance. Disk creation turns off disk auto-mount while the disk is
 * attached and then partitioned and formatted, and restores it in every case. Successful creation
 * and deletion raise the base class's DiskAdded and DiskDeleted events, which the appliance
 * service uses to refresh its disk cache. Validation checks size, storage location and free space,
 * in that order, and reports failures as UnableToCreateApplianceVolumeException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Appliance;
using Replay.Common.Implementation.OperatingSystem;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Virtual
{
	public class VirtualApplianceVirtualDiskService : ApplianceVirtualDiskServiceBase, IApplianceVirtualDiskService
	{
		private readonly IVirtualApplianceProvisioningConfigurationService _virtualApplianceProvisioningConfigurationService;
		private readonly IVirtualApplianceInstanceProvider _virtualApplianceInstanceProvider;
		private readonly IHypervisorAccountInformationProvider _hypervisorAccountInformationProvider;

		public VirtualApplianceVirtualDiskService(
			IVirtualApplianceProvisioningConfigurationService virtualApplianceProvisioningConfigurationService,
			IMsftStorageObjectsProviderFactory storageObjectsProviderFactory,
			IVirtualApplianceInstanceProvider virtualApplianceInstanceProvider,
			IHypervisorAccountInformationProvider accountInformationProvider)
			: base(storageObjectsProviderFactory)
		{
			_virtualApplianceProvisioningConfigurationService = virtualApplianceProvisioningConfigurationService;
			_virtualApplianceInstanceProvider = virtualApplianceInstanceProvider;
			_hypervisorAccountInformationProvider = accountInformationProvider;
		}

		/// <summary>
		/// Starts at the attached disk count plus one and increments until no attached disk name
		/// contains the candidate, ignoring case. For example, with two disks named REPOSITORY_1
		/// and REPOSITORY_3, the first try is Repository_3, which clashes, so Repository_4 is
		/// returned. With no attached disks the result is Repository_1.
		/// </summary>
		public string GenerateDefaultDiskName(ApplianceVolumeTypes volumeType)
		{
			var appliance = _virtualApplianceInstanceProvider.GetInstance();

			var attachedDisks = appliance.GetDisksAttachedToVirtualAppliance();
			var count = attachedDisks == null ? 0 : attachedDisks.Count;

			// number of disks in the appliance are enough for starters
			count++;

			var diskName = string.Format(CultureInfo.InvariantCulture, @"{0}_{1}", volumeType.ToString(), count);
			var diskNameToUpperInvariant = diskName.ToUpperInvariant();

			// consecutive creating & deleting of the disks will cause to disk names clash. Let's find out
			// free disk name via incrementing numerical part in name
			while (attachedDisks != null && attachedDisks.Any(d => d.Name.ToUpperInvariant().Contains(diskNameToUpperInvariant)))
				{
					count++;
					diskName = string.Format(CultureInfo.InvariantCulture, @"{0}_{1}", volumeType.ToString(), count);
					diskNameToUpperInvariant = diskName.ToUpperInvariant();
				}

			return diskName;
		}

		public IEnumerable<ProvisioningVolumeBase> GetProvisioningVolumes(ApplianceVolumeTypes volumeType)
		{
			var provisioningVolumesConfiguration = _virtualApplianceProvisioningConfigurationService.ReadProvisioningConfiguration();

			// Volume types without a mapping give an empty sequence rather than null.
			switch (volumeType)
				{
					case ApplianceVolumeTypes.Repository:
						{
							return provisioningVolumesConfiguration.RepositoryVolumes;
						}
					case ApplianceVolumeTypes.VirtualReserved:
						{
							return provisioningVolumesConfiguration.VirtualReservedVolumes;
						}
					case ApplianceVolumeTypes.Backup:
						{
							return provisioningVolumesConfiguration.BackupVolumes;
						}
					default:
						{
							return new ProvisioningVolumeBase[] { };
						}
				}
		}
		
		public ApplianceDiskDescriptorBase CreateVirtualDisk(VirtualDiskCreationParametersBase virtualDiskCreationParameters)
		{
			ApplianceDiskDescriptorBase diskDescriptor;

			try
				{
					// Auto-mount stays off until partitioning is done, and the finally block
					// re-enables it even if adding or partitioning throws.
					DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Disabled);

					// The cast throws for any parameter type other than
					// VirtualApplianceVirtualDiskCreationParameters.
					var virtualApplianceVirtualDiskCreationParameters = (VirtualApplianceVirtualDiskCreationParameters)virtualDiskCreationParameters;

					var virtualAppliance = _virtualApplianceInstanceProvider.GetInstance();
					diskDescriptor = virtualAppliance.AddDisk(virtualApplianceVirtualDiskCreationParameters);

					// Partitioning needs the disk number the hypervisor assigned when the disk was
					// added.
					CreatePartitionAndVolumeOnTheDisk(virtualDiskCreationParameters, diskDescriptor.DiskNumber);
				}
			finally
				{
					DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Enabled);
				}

			// DiskAdded is raised only after the whole creation succeeded; an exception above
			// skips it.
			OnDiskAdded(EventArgs.Empty);
			return diskDescriptor;
		}

		public void DeleteVirtualDisk(ApplianceDiskDescriptorBase applianceDiskDescriptorBase)
		{
			var virtualAppliance = _virtualApplianceInstanceProvider.GetInstance();
			virtualAppliance.DeleteDisk((VirtualApplianceDiskDescriptorBase)applianceDiskDescriptorBase);

			// If DeleteDisk throws, the event is not raised and cached descriptors stay as they
			// were.
			OnDiskDeleted(EventArgs.Empty);
		}

		public void ValidateVirtualDiskCreationParameters(VirtualDiskCreationParametersBase virtualDiskCreationParameters)
		{
			var parameters = (VirtualApplianceVirtualDiskCreationParameters)virtualDiskCreationParameters;

			// Checks run in order, so a zero size is reported before any storage location lookup.
			if (parameters.DiskSize == 0)
				{
					throw new UnableToCreateApplianceVolumeException(ApplianceLocalization.DiskSizeIsNotSpecified);
				}

			var allLocations = _hypervisorAccountInformationProvider.GetAvailableStorageLocations();
			var validLocation = allLocations.FirstOrDefault(sl => sl.Id == parameters.StorageLocationId);

			if (validLocation == null)
				{
					var error = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.InvalidStorageLocation, parameters.StorageLocationId);
					throw new UnableToCreateApplianceVolumeException(error);
				}

			var virtualAppliance = _virtualApplianceInstanceProvider.GetInstance();
			var freeSpace = virtualAppliance.GetFreeSpace(validLocation);

			if (freeSpace < parameters.DiskSize)
				{
					// The earlier comparison keeps this subtraction from underflowing. For
					// example, 100 GB requested with 60 GB free reports a 40 GB shortage.
					var spaceShortage = parameters.DiskSize - freeSpace;
					var error = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.PhysicalSpaceLimitReached, ByteCount.Format(spaceShortage));
					throw new UnableToCreateApplianceVolumeException(error);
				}
		}

		/// <summary>
		/// Forwards the interface event to the base class event, so handlers added through the
		/// interface are kept there.
		/// </summary>
		event EventHandler IApplianceVirtualDiskService.DiskAdded
			{
				add
					{
						base.DiskAdded += value;
					}
				remove
					{
						base.DiskAdded -= value;
					}
			}

		event EventHandler IApplianceVirtualDiskService.DiskDeleted
			{
				add
					{
						base.DiskDeleted += value;
					}
				remove
					{
						base.DiskDeleted -= value;
					}
			}
	}
}
