/*
 * Builds one merged view of the disks and volumes that a recovery point's volume images record,
 * and renders that view as indented text. The constructor reads every image header and keeps the
 * first disk seen for each disk number and the first volume seen for each volume name. It also
 * reads each image's "disks" custom metadata to learn which physical disks and extents back a
 * volume. It then creates volume objects and disk objects that are handed the shared _disks and
 * _volumes lists, so each side can reach the other once construction has filled both lists.
 * PrettyPrint walks those lists, and GenerateString keeps a failing property from stopping the
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Common.Implementation.Storage;
using System.Diagnostics.CodeAnalysis;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints
{
	/// <summary>
	/// Information about the storage contained in a recovery point, with emphasis on low level geometry, correlation between volumes, disks and volume images.
	/// </summary>
	public sealed class RecoveryPointStorageMetadata : IRecoveryPointStorageMetadata
	{
		#region Fields

		/// <summary>
		/// The original volume image objects contained by this recovery point
		/// </summary>
		private readonly IEnumerable<IVolumeImage> _volumeImages;

		/// <summary>
		/// Built once from the agent metadata and passed to every volume, which uses it only when
		/// its image carried physical disk layout in custom metadata.
		/// </summary>
		private readonly ILogicalToPhysicalTranslatorFactory _logicalToPhysicalTranslatorFactory;

		/// <summary>
		/// The collection of volumes in the recovery point
		/// </summary>
		private readonly List<IRecoveryPointVolumeMetadata> _volumes;

		/// <summary>
		/// The collection of disks in the recovery point
		/// </summary>
		private readonly List<IRecoveryPointDiskMetadata> _disks;

		public RecoveryPointStorageMetadata(IEnumerable<IVolumeImage> volumeImages, AgentMetadata agentMetadata)
		{
			_volumeImages = volumeImages;
			// The first two dictionaries collect disks and volumes from image headers, and the
			// last two collect physical layout from custom metadata. The key check before each Add
			// means the first entry seen for a number or name wins, and later duplicates are
			// dropped silently.
			var disksDictionary = new Dictionary<uint, Disk>();
			var volumePhysicalDiskDictionary = new Dictionary<uint, VolumePhysicalDisk>();
			var volumesDictionary = new Dictionary<VolumeName, Volume>();
			var volumesToDisksDictionary = new Dictionary<VolumeName, VolumePhysicalDisksCollection>();
			_logicalToPhysicalTranslatorFactory = new LogicalToPhysicalTranslatorFactory(agentMetadata);
			foreach (var volumeImage in volumeImages)
			{
				// Every image passed in must implement IVolumeImageInternal; any other
				// implementation makes this cast throw InvalidCastException and aborts
				// construction.
				var volumeImageInternal = (IVolumeImageInternal)volumeImage;
				var volumeImageUserCustomMetadata = volumeImageInternal.ReadCustomMetadataCollection(new[] { "disks" });
				var volumeImageHeader = volumeImageInternal.Header;
				foreach (var disk in volumeImageHeader.Metadata.Disks)
				{
					// Note that we're using a dictionary to avoid SYS80-324, where the same disk might be repeated.
					if (!disksDictionary.ContainsKey(disk.DiskNumber))
					{
						disksDictionary.Add(disk.DiskNumber, disk);
					}
				}

				foreach (var volume in volumeImageHeader.Metadata.Volumes)
				{
					// Same as above - avoiding duplicate SYS80-324
					if (!volumesDictionary.ContainsKey(volume.Name))
					{
						volumesDictionary.Add(volume.Name, volume);
					}
				}

				// Try to get the uint disk number, see if it is in the dictionary
				// All of this needs to be safely read only operations to avoid having to worry about
				// creating duplicate lists
				var volumePhysicalDisks = volumeImageUserCustomMetadata.GetValue<VolumePhysicalDisksCollection>("disks");
				// An image without a "disks" entry adds no physical layout, so its volume later
				// gets a null collection and no translator.
				if (volumePhysicalDisks != null)
				{
					// If two images carry the same volume name, only the first image's layout
					// collection is kept for that name.
					if (!volumesToDisksDictionary.ContainsKey(volumeImageHeader.Name))
					{
						volumesToDisksDictionary.Add(volumeImageHeader.Name, volumePhysicalDisks);	
					}
					foreach (var disk in volumePhysicalDisks)
					{
						// A disk that backs several volumes appears in several images; only the
						// first VolumePhysicalDisk seen for a disk number is kept and later handed
						// to that disk's metadata object.
						if (!volumePhysicalDiskDictionary.ContainsKey(disk.DiskNumber))
						{
							volumePhysicalDiskDictionary.Add(disk.DiskNumber, disk);
						}
					}
				}
			}

			// Both lists are created before either loop so each volume can hold the _disks list
			// while it is still empty; the next loop fills it, and a volume's Disks property
			// filters it at call time.
			_volumes = new List<IRecoveryPointVolumeMetadata>();
			_disks = new List<IRecoveryPointDiskMetadata>();

			foreach (var volume in volumesDictionary.Values)
			{
				VolumePhysicalDisksCollection volumePhysicalDisks;
				// If no image carried layout for this volume name, volumePhysicalDisks stays null,
				// and TranslateLogicalRangeToPhysical on that volume throws NotSupportedException.
				volumesToDisksDictionary.TryGetValue(volume.Name, out volumePhysicalDisks);
				// SingleOrDefault matches the image by volume name. It yields null when no image
				// has that name and throws InvalidOperationException if two images share it, even
				// though the header loop above kept only one of them.
				_volumes.Add(new RecoveryPointVolumeMetadata(_disks, volume, volumePhysicalDisks, volumeImages.SingleOrDefault(x => x.VolumeName == volume.Name), _logicalToPhysicalTranslatorFactory));
			}
			
			foreach (var disk in disksDictionary.Values)
			{
				VolumePhysicalDisk volumePhysicalDisk;
				// Stays null for a disk number that appeared in headers but in no image's custom
				// metadata.
				volumePhysicalDiskDictionary.TryGetValue(disk.DiskNumber, out volumePhysicalDisk);
				// By this point _volumes is complete, so every disk object receives the full
				// volume list.
				_disks.Add(new RecoveryPointDiskMetadata(_volumes, disk, volumePhysicalDisk));
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the StorageService tied to this instance.  Note that there is no direct association between Storage and IStorageMetadata at this time.
		/// </summary>
		public IStorageService StorageService
		{
			get { return null; }
		}

		/// <summary>
		/// Gets the disks which are part of the repository
		/// </summary>
		public IEnumerable<IRecoveryPointDiskMetadata> Disks { get { return _disks; } }

		/// <summary>
		/// Gets the volumes which are part of the repository
		/// </summary>
		public IEnumerable<IRecoveryPointVolumeMetadata> Volumes { get { return _volumes; } }

		[SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
				 Justification = "It's ok")]
		public ICollection<VolumeName> InaccessibleVolumes
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Each call builds a new list, so changes to the returned collection do not reach _disks;
		/// the same holds for Volumes below.
		/// </summary>
		ICollection<IDiskMetadata> IStorageMetadata.Disks
		{
			get { return _disks.Select(d => d as IDiskMetadata).ToList(); }
		}

		ICollection<IVolumeMetadata> IStorageMetadata.Volumes
		{
			get { return _volumes.Select(v => v as IVolumeMetadata).ToList(); }
		}

		public IEnumerable<IVolumeImage> VolumeImages { get { return _volumeImages; } }
		#endregion
		
		#region Instance methods
		public void RemoveVolume(IVolumeMetadata volume)
		{
			throw new NotImplementedException();
		}

		public void Refresh(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force = false, bool autoMount = false)
		{
			throw new NotImplementedException();
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "FOAD")]
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "In this case I don't think the method is inscrutably complex")]
		public string PrettyPrint()
		{
			// Output is a title line and then three sections: volume images, volumes and disks. An
			// exception inside a generator changes only that one line to the error template. An
			// exception outside a generator, for example while enumerating, is caught below and
			// stops the rest of the text.
			var sb = new StringBuilder();

			try
			{
				sb.AppendLine(RecoveryPointsLocalization.RecoveryPointStorageMetadata);

				sb.AppendLine(GenerateString(1, () => RecoveryPointsLocalization.VolumeImages));
				foreach (var volumeImage in _volumeImages)
				{
					sb.AppendLine(GenerateString(2, () => volumeImage.DisplayName));
				}

				sb.AppendLine();
				sb.AppendLine(GenerateString(1, () => RecoveryPointsLocalization.Volumes));
				foreach (var volume in _volumes)
				{
					// The volume name goes at level 2 and its properties at level 3, so with two
					// spaces per level the capacity line starts with six spaces.
					sb.AppendLine(GenerateString(2, () => volume.Name.ToString()));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.NameTemplate, volume.Name)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.DeviceNameTemplate, volume.DeviceName)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.SerialNumberTemplate, volume.SerialNumber)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.PrimaryMountPointTemplate, volume.PrimaryMountPoint)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.LabelTemplate, volume.Label)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.DisplayNameTemplate, volume.DisplayName)));
					// The byte count appears twice, once raw and once formatted by
					// ByteCount.Format, filling two arguments of the same template.
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CapacityTemplate, volume.Capacity, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(volume.Capacity))));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.FreeSpaceTemplate, volume.FreeSpace, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(volume.FreeSpace))));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.AllocationUnitSizeTemplate, volume.AllocationUnitSize, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(volume.AllocationUnitSize))));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.RawPartitionTotalSizeTemplate, volume.RawPartitionTotalSize, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(volume.RawPartitionTotalSize))));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.BootTemplate, volume.IsBoot)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.SystemTemplate, volume.IsSystem)));
					sb.AppendLine(GenerateString(3, () => RecoveryPointsLocalization.Diskswhichcontainallorpartofthevolume));
					// volume.Disks filters the shared disk list by the volume's disk numbers, so
					// it lists only disks that the constructor built from headers.
					foreach (var disk in volume.Disks)
					{
						sb.AppendLine(GenerateString(4, () => disk.Name));
					}
					sb.AppendLine();
				}

				sb.AppendLine(GenerateString(1, () => RecoveryPointsLocalization.Disks));
				foreach (var disk in _disks)
				{
					sb.AppendLine(GenerateString(2, () => disk.Name));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.IdTemplate, disk.Id)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.NumberTemplate, disk.Number)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.PartitionStyleTemplate, disk.PartitionStyle)));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.CapacityTemplate, disk.Capacity, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(disk.Capacity))));
					sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.BytesPerSectorTemplate, disk.BytesPerSector, Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(disk.BytesPerSector))));
					// Volume display names are joined with commas and no spaces into one template
					// argument. An exception from GetVolumes is caught by GenerateString and shows
					// up as this line's error text.
					string line = GenerateString(3, () => SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.VolumesWhichAreLocatedOnThisDiskTemplate, string.Join(",", disk.GetVolumes().Select(x => x.DisplayName).ToArray())));
					sb.AppendLine(line);
					sb.AppendLine();
				}
			}
			catch (Exception e)
			{
				// The text built up to the failure is kept, and the full exception, stack trace
				// included, is appended after it.
				sb.AppendLine();
				sb.AppendLine("Exception was thrown building this string:");
				sb.AppendLine(e.ToString());
			}

			string str = sb.ToString();
			return str;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional")]
		private static string GenerateString(int indentLevel, Func<string> generator)
		{
			var sb = new StringBuilder();
			// The post-decrement runs the loop exactly indentLevel times, so 3 gives six spaces
			// and 0 or a negative value gives none.
			while (indentLevel-- > 0)
			{
				sb.Append("  ");
			}

			try
			{
				sb.Append(generator.Invoke());
			}
			catch (Exception e)
			{
				// The error text follows the indentation already appended, so a failed property
				// stays at its level. Only the exception message goes in, not the stack trace.
				sb.AppendFormat(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.ErrorTemplate, e.Message);
			}

			return sb.ToString();
		}

		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "All right")]
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Obtains the recovery point volume metadata that is associated with the volume image
		/// </summary>
		/// <param name="volumeImage">The volume image who's metadata you would like</param>
		/// <returns>The recovery point volume metadata associated with the volume image.</returns>
		public IRecoveryPointVolumeMetadata GetMetadataForVolumeImage(IVolumeImage volumeImage)
		{
			// The == here compares the interface references. Passing null matches every volume
			// that found no image, and, as with any duplicate match, SingleOrDefault throws
			// InvalidOperationException if more than one matches.
			return _volumes.SingleOrDefault(m => m.VolumeImage == volumeImage);
		}
		#endregion
	}
}
