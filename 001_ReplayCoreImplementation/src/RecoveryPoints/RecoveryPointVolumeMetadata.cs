using System.Collections.Generic;
using System.Linq;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Common.Implementation.Storage;

namespace Replay.Core.Implementation.RecoveryPoints
{
	/// <summary>
	/// A read-only view over one captured Volume, plus an optional translator from its logical
	/// clusters to disk sectors.
	/// </summary>
	public class RecoveryPointVolumeMetadata : IRecoveryPointVolumeMetadata
	{
		/// <summary>
		/// This is the storage metadata's whole disk list, not only this volume's disks. The Disks
		/// property filters it down by the volume's disk numbers.
		/// </summary>
		private readonly IEnumerable<IDiskMetadata> _disks;
		private readonly Volume _volume;
		private readonly IVolumeImage _volumeImage;
		private readonly ILogicalToPhysicalTranslator _logicalToPhysicalTranslator;

		/// <summary>
		/// volumePhysicalDisks may be null when the recovery point lacks layout data. In that case
		/// no translator is created, and TranslateLogicalRangeToPhysical throws.
		/// </summary>
		public RecoveryPointVolumeMetadata(IEnumerable<IDiskMetadata> disks, Volume volume, IEnumerable<VolumePhysicalDisk> volumePhysicalDisks, IVolumeImage volumeImage, ILogicalToPhysicalTranslatorFactory logicalToPhysicalTranslatorFactory)
		{
			_disks = disks;
			_volume = volume;
			_volumeImage = volumeImage;

			if (volumePhysicalDisks != null)
			{
				var mappingList = new List<LogicalToPhysicalMapping>();
				foreach (var disk in volumePhysicalDisks)
				{
					uint diskNumber = disk.DiskNumber;
					// The extents of all disks are flattened into one list. Each extent is tagged
					// with its owning disk's number, so a volume spanning disks maps to several
					// disks.
					mappingList.AddRange(disk.Extents.Select(e => new LogicalToPhysicalMapping { DiskNumber = diskNumber, PhysicalSectorOffset = e.PhysicalSectorOffset, LogicalClusterOffset = e.LogicalClusterOffset, LogicalClusterLength = e.LogicalClusterLength }));
				}

				// The volume's AllocationUnitSize is passed along as the cluster size for
				// translating cluster offsets.
				_logicalToPhysicalTranslator = logicalToPhysicalTranslatorFactory.Create(_volume, _disks, mappingList, volume.AllocationUnitSize);
			}
		}

		#region IRecoveryPointVolumeMetadata Members (Virtual Relationships)
		/// <summary>
		/// Gets the name of the volume within Windows as known to the NTFS file system
		/// </summary>
		public VolumeName Name
		{
			get { return _volume.Name; }
		}

		/// <summary>
		/// Gets the name of the volume within the device's namespace (\\Device\HardDiskVolume2, for example)
		/// </summary>
		public string DeviceName { get { return _volume.DeviceId; } }

		/// <summary>
		/// Gets the serial number for the volume
		/// </summary>
		public long SerialNumber { get { return _volume.SerialNumber; } }

		/// <summary>
		/// Gets a value indicating the primary mount point (this is for display purposes) for the volume.
		/// </summary>
		public string PrimaryMountPoint { get { return _volume.MountPointsSpecified ? _volume.MountPoints.First() : null; } }

		/// <summary>
		/// Gets a path array which holds all of the known paths which exist for mounted volumes.
		/// </summary>
		public IEnumerable<string> AccessPaths { get { return _volume.MountPoints; } }

		/// <summary>
		/// Gets the volume label as NTFS knows it
		/// </summary>
		public string Label { get { return _volume.Label; } }


		/// <summary>
		/// Gets the display name of the volume
		/// </summary>
		public string DisplayName { get { return _volume.DisplayName; } }

		/// <summary>
		/// Gets the total capacity (in bytes) of the volume on the mounted file system.
		/// </summary>
		public ulong Capacity { get { return _volume.FormattedCapacity; } }

		/// <summary>
		/// Gets the available space (in bytes) of the volume on the mounted file system.
		/// </summary>
		public ulong FreeSpace { get { return _volume.FormattedCapacity - _volume.UsedCapacity; } }

		/// <summary>
		/// Gets the allocation unit size, in bytes of the volumes file system.
		/// </summary>
		public ulong AllocationUnitSize { get { return _volume.AllocationUnitSize; } }

		/// <summary>
		/// Gets the total size of the partition the volume resides on, including the MSR partition and protective areas.
		/// </summary>
		public ulong RawPartitionTotalSize { get { return _volume.RawCapacity; } }


		/// <summary>
		/// Gets the volume's file system type.
		/// </summary>
		public FileSystemType FileSystem { get { return _volume.FileSystem; } }

		/// <summary>
		/// Gets the volumes partition type.
		/// </summary>
		public PartitionType PartitionType { get { return _volume.PartitionType; } }

		/// <summary>
		/// Gets a value indicating if the volume can contain a boot system.  It does not necessarily contain the boot system, Windows must be aware that
		/// a suitable BIOS or UEFI boot volume must reside in this volume.
		/// </summary>
		public bool IsBoot { get { return _volume.IsBoot; } }

		/// <summary>
		/// Gets a value indicating if the volume contains Windows operating system and know how to boot (there is a bootable image here).
		/// </summary>
		public bool IsSystem { get { return _volume.IsSystem; } }

		/// <summary>
		/// Gets a value that indicates whether the volume is a simple (non-composite) type volume, that is, the volume exists on a single disk and that disk contains no other volumes.
		/// </summary>
		public bool IsSimple { get { return _volume.IsSimple; } }

		/// <summary>
		/// Gets a value that indicates whether one or any of the disks the volume is located on is READ ONLY (meaning the volume itself is read only, that might or might not be true)
		/// </summary>
		public bool IsReadOnly { get { return _disks.Any(d => d.IsReadOnly); } }

		/// <summary>
		/// Gets the volume image which is associated with this volume.
		/// </summary>
		public IVolumeImage VolumeImage { get { return _volumeImage; } }

		/// <summary>
		/// Gets a value indicating if the volume has the 'boot indicator' data which can/should be used when replaying the volume onto a new system
		/// </summary>
		public bool HasBootIndicator { get { return IsSystem; } }

		/// <summary>
		/// Gets the list of disks which are associated with this volume
		/// </summary>
		public ICollection<IDiskMetadata> Disks { get { return new List<IDiskMetadata>(_disks.Where(d => _volume.DiskNumbers.Contains(d.Number))); } }
		#endregion

		public IVolumeDiskExtents DiskExtents
		{
			get { throw new System.NotSupportedException(); }
		}

		public uint VolumeIndex
		{
			get { return _volume.VolumeIndex; }
		}

		public bool IsNotSuitableForVss
		{
			get { return _volume.IsNotSuitableForVss; }
		}

		/// <summary>
		/// Offsets and lengths are in clusters of AllocationUnitSize bytes. This throws
		/// NotSupportedException when the recovery point holds no physical layout for the volume.
		/// </summary>
		public ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
		{
			if (_logicalToPhysicalTranslator == null)
			{
				throw new System.NotSupportedException(RecoveryPointsLocalization.TheRecoveryPointisMissingTheInformationAboutThisVolumePhysicalLayout);
			}
			return _logicalToPhysicalTranslator.TranslateLogicalRangeToPhysical(clusterOffset, clusterLength);
		}

		public void Initialize()
		{
		}
	}
}
