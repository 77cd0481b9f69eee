using Replay.Core.Contracts.Rollback;

namespace Replay.Core.Implementation.Rollback.Partitioning
{
	/// <summary>Encapsulates all volume rollback jobs that should be performed for a target disk.</summary>
	public sealed class VolumesToDiskMapping
	{
		/// <summary>Initializes a new instance.</summary>
		public VolumesToDiskMapping()
		{
			// Created here and settable only privately, so Volumes is never null; Disk stays null
			// until a caller assigns it.
			Volumes = new SourceVolumeCollection();
		}

		/// <summary>The target disk.</summary>
		public TargetDisk Disk { get; set; }
		/// <summary>The source volumes.</summary>
		public SourceVolumeCollection Volumes { get; private set; }
	}

	public sealed class VolumesToDiskMappingCollection : System.Collections.ObjectModel.Collection<VolumesToDiskMapping>
	{
		/// <summary>Initializes a new instance.</summary>
		public VolumesToDiskMappingCollection()
		{
		}
	}
}
