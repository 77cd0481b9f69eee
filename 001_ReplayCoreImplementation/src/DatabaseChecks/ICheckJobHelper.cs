/*
 * Gathers the volume work of a database check job behind one disposable contract. It finds a
 * recovery point's volume image by path, by volume name or by either one, then mounts it read-only
 * or writable, with or without a timeout, and dismounts one image or all of them. It also maps
 * paths on an image to relative or physical paths, builds summary text of volume names for an
 * action, records a component state, runs a disk check and lists a database's file locations.
 */
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Core.Implementation.DatabaseChecks
{
	public interface ICheckJobHelper : IDisposable
	{
		LocalMountInfo MountVolumeImage(IVolumeImage volumeImage, bool mountWritable);

		LocalMountInfo MountVolumeImageWithTimeout(IVolumeImage volumeImage, bool mountWritable);

		void DismountVolumeImage(IVolumeImage volumeImage);

		void DismountAllMountedVolumeImages();

		IVolumeImage GetVolumeImageFromPath(IRecoveryPoint recoveryPoint, string path);

		IVolumeImage GetVolumeImageFromVolumeName(IRecoveryPoint recoveryPoint, VolumeName volumeName);

		IVolumeImage GetVolumeImageFromPathOrVolumeName(IRecoveryPoint recoveryPoint, string path, VolumeName volumeName);

		string GetRelativePathFromPathVolumeImage(IVolumeImage volumeImage, string pathOnVolumeImage);

		string GetPhysicalPathFromPathOnMountedVolumeImage(IVolumeImage volumeImage, string pathOnVolumeImage);

		string GetVolumeNamesForSummary(IEnumerable<IVolumeImage> volumeImages, string actionName);

		void SetVolumeState(IVolumeImage volumeImage, RecoveryPointComponentStates state);

		/// <summary>
		/// The CancellationToken lets the caller stop a long disk check, and the check is driven by
		/// RecoveryPointsCheckSettings.
		/// </summary>
		void CheckDisk(IVolumeImage volumeImage, RecoveryPointsCheckSettings settings, CancellationToken cancellationToken);

		IEnumerable<DatabaseFileInfo> GetDatabaseFileLocations(Database database);
	}
}
