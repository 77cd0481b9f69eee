/*
 * Lists the appliance's storage volumes by joining Windows partition data with controller and
 * enclosure summaries from the appliance metadata service. Each volume is also marked valid or not
 * against the provisioning configuration. GetApplianceVolumes passes every partition to
 * CollectApplianceStorageVolumes. GetApplianceVolumesByRepository first resolves a repository from
 * its GUID string and keeps only partitions whose access paths lead to that repository's data or
 * metadata paths, then uses the same collection step. Either path returns an empty collection when
 * a source has nothing to match, and every call reads the metadata again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Replay.Common.Contracts.Appliance.Physical.Provisioning;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Appliance.Provisioning;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Appliance.Physical;
using Replay.Core.Contracts.Appliance.Physical;
using Replay.Core.Contracts.Repositories;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.Physical
{
	/// <summary>
	/// Provides details about an underlying storage volumes.
	/// </summary>
	public sealed class PhysicalApplianceStorageVolumesProvider : IPhysicalApplianceStorageVolumesProvider
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Filled with the repository name, so a repository named "R1" gives "DLDisks\R1\disk".
		/// IsRepositoryPartition uses it to stop a bare drive root from matching paths that sit
		/// under this mount folder.
		/// </summary>
		private const string ApplianceRepositoryMountPointTemplate = @"DLDisks\{0}\disk";
		/// <summary>
		/// Repository paths containing this marker are also excluded when the access path is a bare
		/// drive root.
		/// </summary>
		private const string OldRepoMountPointSuffix = @"DLdisks\DL_REP_";

		private readonly IRepositoriesProvider _repositoriesProvider;
		private readonly IPhysicalApplianceMetadataService _physicalApplianceMetadataService;
		private readonly IMsftStorageMetadataService _msftStorageMetadataService;
		private readonly IPhysicalApplianceProvisioningConfigurationService _provisioningConfigurationService;

		/// <summary>
		/// Initializes a new instance of the <see cref="PhysicalApplianceStorageVolumesProvider"/> class.
		/// </summary>
		/// <param name="repositoriesProvider">Instance of the <see cref="IRepositoriesProvider"/>.</param>
		/// <param name="physicalApplianceMetadataService">Instance of the <see cref="IPhysicalApplianceMetadataService"/>.</param>
		/// <param name="msftStorageMetadataService">Instance of the <see cref="IMsftStorageMetadataService"/>.</param>
		/// <param name="provisioningConfigurationService">Instance of the <see cref="IPhysicalApplianceProvisioningConfigurationService"/>.</param>
		public PhysicalApplianceStorageVolumesProvider(IRepositoriesProvider repositoriesProvider, IPhysicalApplianceMetadataService physicalApplianceMetadataService,
			IMsftStorageMetadataService msftStorageMetadataService, IPhysicalApplianceProvisioningConfigurationService provisioningConfigurationService)
		{
			_repositoriesProvider = repositoriesProvider;
			_physicalApplianceMetadataService = physicalApplianceMetadataService;
			_msftStorageMetadataService = msftStorageMetadataService;
			_provisioningConfigurationService = provisioningConfigurationService;
		}

		/// <summary>
		/// Returns all available storage volumes on the appliance
		/// </summary>
		public PhysicalApplianceStorageVolumeCollection GetApplianceVolumes()
		{
			var storageVolumeSummaries = _physicalApplianceMetadataService.GetAllStorageVolumesSummary();

			// Returns early because no partition could be matched to a controller summary without
			// storage volume summaries, so partitions are not queried at all.
			if (!storageVolumeSummaries.Any())
			{
				_logger.Debug("No storage volumes found on the Appliance. Nothing to analyze");
				return new PhysicalApplianceStorageVolumeCollection();
			}

			// Flattens partitions across all disks, so a disk with several partitions contributes
			// each of them.
			var partitions = _msftStorageMetadataService.GetMsftDisksSummary()
				.SelectMany(d => d.PartitionSummaries)
				.ToList();

			if (!partitions.Any())
			{
				_logger.Debug("No volumes found on the Appliance. Nothing to analyze");
				return new PhysicalApplianceStorageVolumeCollection();
			}

			return CollectApplianceStorageVolumes(partitions, storageVolumeSummaries);
		}

		/// <summary>
		/// Returns all available storage volumes for the specified repository
		/// </summary>
		public PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepository(string repositoryId)
		{
			var repository = GetRepositoryById(repositoryId);

			return GetApplianceVolumesByRepositoryInternal(repository);
		}

		private PhysicalApplianceStorageVolumeCollection GetApplianceVolumesByRepositoryInternal(IDvmRepository repository)
		{
			// Data paths come first, then metadata paths not already present, so each distinct
			// path appears once. Data {D:\a, D:\b} with metadata {D:\a, E:\m} gives D:\a, D:\b,
			// E:\m.
			var repositoryDataPaths = repository.Configuration.FileConfigurations.Select(fc => fc.Specification.DataPath).Distinct().ToList();
			var repositoryMetadataPaths = repository.Configuration.FileConfigurations
				.Select(fc => fc.Specification.MetadataPath)
				.Distinct()
				.Except(repositoryDataPaths)
				.ToList();

			if (repositoryMetadataPaths.Any())
			{
				repositoryDataPaths.AddRange(repositoryMetadataPaths);
			}

			string expectedMountPointEntry = string.Format(CultureInfo.InvariantCulture, ApplianceRepositoryMountPointTemplate, repository.Name);

			var storageVolumeSummaries = _physicalApplianceMetadataService.GetAllStorageVolumesSummary();

			if (!storageVolumeSummaries.Any())
			{
				_logger.Debug("No storage volumes found on the Appliance. Nothing to analyze");
				return new PhysicalApplianceStorageVolumeCollection();
			}

			// There is no empty check here; with no partitions, validPartitions stays empty and
			// the check below returns the empty collection.
			var partitions = _msftStorageMetadataService.GetMsftDisksSummary()
				.SelectMany(d => d.PartitionSummaries)
				.ToList();

			var validPartitions = new Collection<MsftPartitionSummary>();

			foreach (var partition in partitions)
			{
				//sometimes AccessPath is null, so an exception is thrown
				if (partition.AccessPaths == null)
				{
					continue;
				}

				// Contains relies on the partition type's equality, so a partition already
				// accepted is not added twice.
				var exists = validPartitions.Contains(partition);

				if (!exists && IsRepositoryPartition(expectedMountPointEntry, repositoryDataPaths, partition))
				{
					validPartitions.Add(partition);
				}
			}

			if (!validPartitions.Any())
			{
				_logger.Debug("No volumes that contain repositories found on the Appliance. Nothing to analyze");
				return new PhysicalApplianceStorageVolumeCollection();
			}

			return CollectApplianceStorageVolumes(validPartitions, storageVolumeSummaries);
		}

		/// <summary>
		/// A partition whose disk number has no storage summary is dropped, so the result can be
		/// shorter than the input. SingleOrDefault throws if two summaries share a disk number. The
		/// provisioning configuration is read once per call and shared by every partition's
		/// validity check.
		/// </summary>
		private PhysicalApplianceStorageVolumeCollection CollectApplianceStorageVolumes(IEnumerable<MsftPartitionSummary> partitions,
			StorageVolumeSummaryCollection storageVolumes)
		{
			var availableVolumes = new PhysicalApplianceStorageVolumeCollection();
			var volumeProvision = _provisioningConfigurationService.ReadProvisioningConfiguration();

			foreach (MsftPartitionSummary partition in partitions)
			{
				var volume = new PhysicalApplianceStorageVolume
				{
					Size = partition.Size
				};

				if (partition.AccessPaths != null)
				{
					// Access paths beginning with \\? are Windows volume GUID paths and are left
					// out, keeping drive letters and folder mount points.
					volume.MountPoints.AddRange(partition.AccessPaths.Where(ap => !ap.StartsWith(@"\\?", StringComparison.OrdinalIgnoreCase)));
				}

				StorageVolumeSummary storageVolume = storageVolumes.SingleOrDefault(s => s.DiskSystemNumber == partition.DiskNumber);
				if (storageVolume == null)
				{
					continue;
				}

				volume.ControllerName = storageVolume.ControllerName;
				// A volume spanning several enclosures gets their names joined with ", ".
				volume.EnclosureName = string.Join(", ", storageVolume.EnclosuresName);
				volume.ControllerId = storageVolume.ControllerId;
				volume.EnclosureId = storageVolume.EnclosureId;

				volume.VolumeName = partition.VolumeSummary == null ? string.Empty : partition.VolumeSummary.FileSystemLabel;
				volume.IsValid = IsVolumeValid(volumeProvision.AllVolumes, storageVolume, partition);

				availableVolumes.Add(volume);
			}

			return availableVolumes;
		}

		/// <summary>
		/// Collects the storage volume name and the file system label, skipping empty ones. The
		/// volume is valid when either name is a well-known legacy volume name, or when its
		/// DeviceId matches a provisioned volume's DeviceId, ignoring case.
		/// </summary>
		private static bool IsVolumeValid(IEnumerable<PhysicalApplianceProvisioningVolume> volumes, StorageVolumeSummary storageVolume, MsftPartitionSummary partition)
		{
			var names = new List<string>();
			if (!string.IsNullOrEmpty(storageVolume.Name))
				names.Add(storageVolume.Name);
			if (partition.VolumeSummary != null && !string.IsNullOrEmpty(partition.VolumeSummary.FileSystemLabel))
				names.Add(partition.VolumeSummary.FileSystemLabel);

			return names.Any(RaidVirtualDiskService.IsWellKnownLegacyVolumeName) || volumes.Any(v => string.Equals(v.DeviceId, storageVolume.DeviceId, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Trailing backslashes are trimmed first, so "E:\" becomes "E:". A longer folder mount
		/// point such as "C:\DLDisks\R1\disk" matches any repository path starting with it. A path
		/// of two characters or fewer matches only repository paths that also lack the mount entry
		/// and the old suffix. This keeps drive C: from claiming "C:\DLDisks\R1\disk\data", which
		/// the mount point partition claims instead.
		/// </summary>
		private static bool IsRepositoryPartition(string expectedMountPointEntry, IList<string> repositoryPaths, MsftPartitionSummary partition)
		{
			return (from accessPath in partition.AccessPaths.Where(ap => !string.IsNullOrEmpty(ap)).Select(ap => ap.TrimEnd('\\'))
				where accessPath.Length > 2
					? repositoryPaths.Any(rdp => rdp.StartsWith(accessPath, StringComparison.OrdinalIgnoreCase))
					: repositoryPaths.Any(rdp => rdp.StartsWith(accessPath, StringComparison.OrdinalIgnoreCase) &&
							rdp.IndexOf(expectedMountPointEntry, StringComparison.OrdinalIgnoreCase) < 0 &&
							rdp.IndexOf(OldRepoMountPointSuffix, StringComparison.OrdinalIgnoreCase) < 0)
				select true).Any();
		}

		private IDvmRepository GetRepositoryById(string repositoryId)
		{
			Guid groupId;

			IDvmRepository repository;
			// A null id, an id that is not a GUID, or a GUID missing from DvmRepositories all end
			// in the same InvalidOperationException.
			if (repositoryId == null || !Guid.TryParse(repositoryId, out groupId) || !_repositoriesProvider.DvmRepositories.TryGetValue(groupId, out repository))
			{
				throw new InvalidOperationException(ApplianceLocalization.RepositoryIsNotSpecified);
			}

			return repository;
		}
	}
}
